/*
 * Exception for the authorisation service's failures, such as a missing user id or function code,
 * or data that cannot be loaded. Each code constant joins a number and a symbolic name with "$".
 * Codes and parameters go straight to VALRELIOException, with the assembly name
 * "VALRELIO.Auth.Service" by default and the fixed prefix "AuthOpt".
 */
using VALRELIO.Runtime.Common;

namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 权限异常
    /// </summary>
    public class AuthOptException : VALRELIOException
    {
        /// <summary>
        /// AssemblyName can be reassigned per instance through the property below.
        /// </summary>
        string assemblyName = "VALRELIO.Auth.Service";
        internal const string ParamUserIdNull = "000001$NULL_USERID";
         internal const string ParamFunctionCodeNull = "000002$NULL_FUNCTION_CODE";
        internal const string CAN_NOT_GET_FUNCTION_DATA = "000003$CAN_NOT_GET_FUNCTION_DATA";
        internal const string CAN_NOT_GET_USER_DATA = "000004$CAN_NOT_GET_USER_DATA";
        internal const string CAN_NOT_GET_AUTHITEMS = "000005$CAN_NOT_GET_AUTHITEMS";
        internal const string CAN_NOT_GET_OPT_AUTH_INFOS = "000006$CAN_NOT_GET_OPT_AUTH_INFOS";
        internal const string OVER_COUNT_GENERATE_AUTHITEM_SCRIPT = "000007$OVER_COUNT_GENERATE_AUTHITEM_SCRIPT";
        internal const string CAN_NOT_SET_CONDITION_DATA = "000008$CAN_NOT_SET_CONDITION_DATA";

        public override string AssemblyName
        {
            get
            {
                return assemblyName;
            }
            set
            {
                assemblyName = value;
            }
        }

        private const string errorCodePrefix="AuthOpt";

        protected override string ErrorCodePrefix
        {
            get
            {
                return errorCodePrefix;
            }
        }
        /// <summary>
        /// The single-argument form passes null parameters to the base.
        /// </summary>
        public AuthOptException(string errorcode) :
            base(errorcode,null){
        }

        public AuthOptException(string errorcode, object[] parameters) :
            base(errorcode, parameters) {
        }
    }
}
