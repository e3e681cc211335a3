/*
 * Carries one operation-rule record for an authorized subject: whom it applies to, its rule XML
 * and flags, and the function it refers to. NewInstance fills the fields from raw values. The
 * function and its label are looked up in AuthCache on demand from FunctionCode.
 */
using System;
using VALRELIO.Auth.Entity;
using VALRELIO.Auth.Core.Cache;

namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 操作授权规则对象
    /// </summary>
    public class OptRuleInfo : IOptInfo
    {
        /// <summary>
        /// Sets only the listed fields; Type, RuleId, All, FunctionId, FunctionCode, Key and
        /// GroupId keep their defaults.
        /// </summary>
        internal static OptRuleInfo NewInstance(string objid, string objtype, string xml, bool isdef
            , bool suspend, string resid, string labid, bool isextend)
        {
            var info = new OptRuleInfo();
            info.ObjectId = objid;
            info.ObjectType = GetTypeByStr(objtype);
            info.OptRuleXml = xml;
            info.DefaultRes = isdef;
            info.Suspend = suspend;
            info.ResourceId = resid;
            info.LabelValue = labid;
            info.Extend = isextend;
            return info;
        }
        //可以在根据主体类型为角色时判断是否是经过角色组派生的
        internal static AuthorizationObjectType GetTypeByStr(string str)
        {
            // Matching is exact and case-sensitive; any other string, including "user" or null,
            // falls back to User.
            switch (str)
            {
                case "User":
                    return AuthorizationObjectType.User;
                case "Dept":
                    return AuthorizationObjectType.Dept;
                case "Role":
                    return AuthorizationObjectType.Role;
                case "RoleGroup":
                    return AuthorizationObjectType.RoleGroup;
            }
            return AuthorizationObjectType.User;
        }
        internal OptType Type { get; set; }
        internal string RuleId { get; set; }
        /// <summary>
        /// 被授权的主体ID
        /// </summary>
        public string ObjectId { get; internal set; }
        /// <summary>
        /// 标签
        /// </summary>
        public AuthLabel Label 
        {
            get
            {
                // No FunctionCode means no function and so no label.
                if (Function != null)
                    return Function.Label;
                return null;
            }
        }
        /// <summary>
        /// 被授权的主体类型
        /// </summary>
        public AuthorizationObjectType ObjectType { get; internal set; }
        internal string OptRuleXml { get; set; }
        internal bool DefaultRes { get; set; }
        internal bool All { get; set; }
        internal string FunctionId { get; set; }
        internal string FunctionCode { get; set; }
        internal string Key { get; set; }
        internal bool Suspend { get; set; }
        internal bool Extend { get; set; }
        internal string LabelValue { get; set; }
        internal string ResourceId { get; set; }
        internal string GroupId { get; set; }
        internal OptRuleInfo Copy()
        {
            // Shallow copy: every field is copied, and reference-typed values are shared with the
            // original.
            return (OptRuleInfo)MemberwiseClone();
        }
        internal FunctionInfo Function
        {
            get 
            {
                // Looked up in AuthCache on every access rather than stored, so each Label read
                // calls getFunctionInfo again.
                if (!string.IsNullOrEmpty(FunctionCode))
                    return AuthCache.getFunctionInfo(FunctionCode);
                else 
                    return null;
            }
        }
    }
}
