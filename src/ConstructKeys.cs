/*
 * Builds the lookup key for the rule dictionaries by joining the object id, the integer object
 * type, the function's data item id and its label id with "|". For example, object "42", a type of
 * value 1, data item 7 and label 3 give "42|1|7|3".
 */
using VALRELIO.Auth.Entity;
using VALRELIO.Org.DataService.Entities;


namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 授权、权限控制字典对象
    /// </summary>
    internal class ConstructKeys
    {
        string optrulekey;
        private ConstructKeys()
        { }
        /// <summary>
        /// 权限规则字典对象
        /// </summary>
        internal string OptRuleKey
        {
            get
            {

                return this.optrulekey;
            }
        }
        internal static ConstructKeys getConstructKeys(string roleKey, AuthorizationObjectType objectType, FunctionInfo functionInfo)
        {
            return new ConstructKeys { optrulekey = roleKey + "|" + (int)objectType + "|" + functionInfo.DataItem.Id + "|" + functionInfo.Label.LabelId };
        }


    }
}
