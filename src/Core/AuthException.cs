/*
 * Coded exception of the authorization library; it gives the base exception the prefix "Auth" and
 * passes no message parameters.
 */
using VALRELIO.Runtime.Common;

namespace VALRELIO.Auth.Core
{
    /// <summary>
    /// 权限平台异常
    /// </summary>
    public class AuthException : VALRELIOException
    {
        private const string errorCodePrefix = "Auth";

        protected override string ErrorCodePrefix
        {
            get
            {
                return errorCodePrefix;
            }
        }

        public AuthException(string errorcode) :
            base(errorcode, null)
        {
        }
    }
}
