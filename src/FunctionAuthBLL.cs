/*
 * Declares the members an authorization condition exposes on top of IAuthRelation, a two-valued
 * internal enum, and two delegate types: one maps a condition plus OptRuleInfo to an
 * AuthorizeCondition, the other supplies an OptRuleInfo.
 */
using VALRELIO.Auth;
using VALRELIO.Auth.Core;
using VALRELIO.Auth.Entity;
using VALRELIO.Org.DataService;
using VALRELIO.Runtime.Biz;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Core.Common;
using VALRELIO.Runtime.DataObject;
using System.Web.UI;
using System.Web;
using VALRELIO.Auth.Service;

namespace VALRELIO.Auth.Service
{
    public interface IAuthorizeCondition : IAuthRelation
    {
        bool IsVariableCondition { get; }
        bool IsConstantCondition { get; }
        string Operater { get; }
        AuthConditionRelation OP { get; }
        string Value { get; }
        bool IsLastCondition { get; }
    }

    internal enum OptType 
    { 
        Opt,
        Res
    }

    /// <summary>
    /// Returns an AuthorizeCondition from an existing condition together with an OptRuleInfo.
    /// </summary>
    delegate AuthorizeCondition getCondition(AuthorizeCondition condition,OptRuleInfo optinfo);
    /// <summary>
    /// Takes no arguments and returns an OptRuleInfo.
    /// </summary>
    delegate OptRuleInfo getOptInfo();
}
