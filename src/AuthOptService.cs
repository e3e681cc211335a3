/*
 * Answers whether a user may use a function and with which data conditions. A user ID of "0", or
 * the debug define, grants full access without any query. Otherwise a result is looked up in the
 * session context (when it has a key), then in this instance's dictionary, and only then built
 * through AuthFunctionOptService. There, admin modules grant unlimited access; otherwise the
 * per-rule AuthorizeInfo objects are merged with AuthorizeInfo.Concat. getCondition callbacks
 * shape each rule's condition: getAuthConditionValue builds resource-adapter and tree-filter
 * expressions, while the module and obsolete APIs use lambdas that only copy flags. The batch
 * overload groups results by entity type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Org.DataService.Entities;
using VALRELIO.Auth.Entity;
using VALRELIO.Auth.Core;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.DataService;
using System.Data;
using System.Xml.Serialization;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Auth.Core.Cache;


namespace VALRELIO.Auth.Service
{
    public sealed class AuthOptService
    {
        private static readonly Runtime.Common.Logging.IGTPLog logger = Runtime.Common.Logging.VALRELIOLogManager.GetLogger<AuthOptService>();

        private static Runtime.Common.Cache.ICache authcache = Runtime.Common.Cache.CacheFactory.GetInstance();
        /// <summary>
        /// Default data source, kept when the constructor receives null or an empty name.
        /// </summary>
        private string _dataSourceName = "valrelio_org";
        /// <summary>
        /// Per-instance result cache keyed by "user|function|callback method name". Entries are
        /// never removed, so they live as long as this instance.
        /// </summary>
        private Dictionary<string, AuthorizeInfo> optauthCach = new Dictionary<string, AuthorizeInfo>();

        public AuthOptService(string dataSourceName)
        {
            logger.WriteTraceLog(LogLevel.Trace, string.Format("设置权限数据源:{0}",dataSourceName));
            if (!string.IsNullOrEmpty(dataSourceName))
            {
                this._dataSourceName = dataSourceName;
            }

        }

        public AuthOptService()
        {
        }

        /// <summary>
        /// 获取用户功能项授权
        /// </summary>
        public bool GetUserOptPermission(string userId, string functionCode)
        {
            // User "0" is granted without any lookup.
            if (userId.Equals("0"))
            {
                return true;
            }
            AuthorizeInfo info = GetUserAuthorizeInfo(userId, functionCode);
            // A missing result counts as no permission.
            return info == null ? false : info.Permission;
        }
        /// <summary>
        /// 获取用户功能项授权(作为表达式解析数据的方式,适用于数据资源筛选)
        /// </summary>
        public AuthorizeInfo GetUserAuthorizeInfo(string userId, string functionCode)
        {
            AuthorizeInfo info = null;
            // The session cache is used only when a session context exists and has a non-empty
            // ContextKey. Null results are not stored there, so they are looked up again on the
            // next call.
            if (Runtime.Common.Context.DataContextManager.SessionContext != null&&!string.IsNullOrEmpty(Runtime.Common.Context.DataContextManager.SessionContext.ContextKey))
            {          
                string cachKey = userId + "|" + functionCode;
                if (Runtime.Common.Context.DataContextManager.SessionContext.GetValue(cachKey) != null)
                {
                    return Runtime.Common.Context.DataContextManager.SessionContext.GetValue(cachKey) as AuthorizeInfo;
                }
                // A new delegate is created on each call, but the instance cache keys on its
                // method name, so repeated calls still hit that cache.
                info = getUserAuthorizeInfo(userId, functionCode, new getCondition(getAuthConditionValue));
                if (info != null)
                {
                    Runtime.Common.Context.DataContextManager.SessionContext.SetValue(cachKey, info);
                }
            }
            else
            {
                info = getUserAuthorizeInfo(userId, functionCode, new getCondition(getAuthConditionValue));
            }
            return info;
        }
        /// <summary>
        /// 设置权限参数值
        /// </summary>
        private AuthorizeCondition getAuthConditionValue(AuthorizeCondition condition, OptRuleInfo optinfo)
        {
            // Runs once per rule. It copies All onto the root and stores the inverse of Suspend as
            // its permission. It then attaches the rule and strips the "TypeName." prefix from
            // operater.
            condition.root.allaccept = optinfo.All;
            
            // Called before the prefix is stripped from operater below.
            string entityname = getOpraterEntityName(condition);
            condition.root.permission = !optinfo.Suspend;

            condition.OptRuleInfo = optinfo;

            condition.operater = condition.operater.Replace(condition.Root.TypeName + ".", "");

            //获取资源权限
            if(condition.IsVariableCondition)
            {
                // Variable conditions take their value from the resource adapter registered for
                // this entity.
                condition.conditionValue = ResourceAdapterFactory.GetEntityAdapter(entityname).GetScriptFunctionFormatString(optinfo, condition.GetValue());
            }
            
            // For instance conditions, IncludeChild wraps the value in a tree filter with mode 3
            // and OnlyChild uses mode 2. If both are set, OnlyChild's assignment runs last and
            // wins. Example: entity "Dept", fixed value "001", FullCode "A.B" and IncludeChild
            // give GetTreeFilter('Dept','.','001',3,'A.B'). A variable condition inserts
            // GetConditionValue() unquoted and uses the nested-function name.
            if (condition is AuthorizeInstanceCondition)
            {
                AuthorizeInstanceCondition info = (AuthorizeInstanceCondition)condition;
                if (info.IncludeChild)
                {  
                    if (!info.IsVariableCondition)
                    {
                        condition.conditionValue = getTreeFunctionName(condition) + "('" + entityname + "','.','" + condition.GetValue() + "',3,'" + info.FullCode + "')";
                    }
                    else
                    {
                        condition.conditionValue = getTreeFunctionName(condition) + "('" + entityname + "','.'," + condition.GetConditionValue() + ",3,'" + info.FullCode + "')";
                    }
                }
                if (info.OnlyChild)
                {
                    if (!info.IsVariableCondition)
                    {
                        condition.conditionValue = getTreeFunctionName(condition) + "('" + entityname + "','.','" + condition.GetValue() + "',2,'" + info.FullCode + "')";
                    }
                    else
                    {
                        condition.conditionValue = getTreeFunctionName(condition) + "('" + entityname + "','.'," + condition.GetConditionValue() + ",2,'" + info.FullCode + "')";
                    }
                }
            }
            // When the root has no type name, it falls back to the entity type of the function's
            // data item.
            condition.root.typename = !string.IsNullOrEmpty(condition.root.TypeName) ? condition.root.TypeName : optinfo.Function.DataItem.VALRELIOEntityTypeName;
            return condition;
        }
        /// <summary>
        /// 获取TreeFilter函数
        /// </summary>
        private string getTreeFunctionName(AuthorizeCondition condition)
        {
            if (condition.IsVariableCondition)
            {
                return "GetTreeFilterWithNestedFunction";
            }
            else
            {
                return "GetTreeFilter";
            }
        }
        /// <summary>
        /// 获取表达式属性名
        /// </summary>
        internal static string getOpraterEntityName(AuthorizeCondition info)
        {
            // For a SingleAssoDataCollection property the full property name is returned;
            // otherwise the name from PropertyInfos.
            VALRELIO.Auth.ViewFormatter.VALRELIOEntityPropertyInfo pinfo = Core.MetaConfig.MetaConfigContainer.GetEntityPropertyInfo("auth", info.root.TypeName, info.Operater);
          
            if (pinfo.PropertyInfoType == Auth.ViewFormatter.VALRELIOEntityPropertyInfoType.SingleAssoDataCollection)
            {
                return pinfo.PropertyInfoFullName;
            }
            return pinfo.PropertyInfos.Name;
        }
        private AuthorizeInfo getUserAuthorizeInfo(string userId, string functionCode,getCondition getCondtionValue)
        {
            // Resolves the user's relation info and continues with the overload that takes it.
            return getUserAuthorizeInfo(AuthFunctionOptService.getUserRelInfo(userId), functionCode, getCondtionValue);
        }
        /// <summary>
        /// 判断是否是系统管理员
        /// </summary>
        private bool isAdmin(string userid)
        {
            // A "debug" define equal to "true" (any case) makes every user an administrator.
            if (userid.Equals("0") || (!string.IsNullOrEmpty(Runtime.Core.SystemInfo.Instance.GetDefine("debug"))&&Runtime.Core.SystemInfo.Instance.GetDefine("debug").ToLower().Equals("true")))
            {
                return true;
            }
            return false;
        }
        private AuthorizeInfo getUserAuthorizeInfo(UserRelationInfo userinfo, string functionCode, getCondition getCondtionValue)
        {
            if (isAdmin(userinfo.UserID))
            {
                return new AuthorizeInfo(null) { allaccept = true, dataState = AuthorizeDataState.Unlimited, permission = true };
            }
            
           // The callback's method name is part of the key, so callers with different callbacks
           // keep separate entries for the same user and function.
           string authKey = userinfo.UserID + "|" + functionCode + "|" + (getCondtionValue == null ? "" : getCondtionValue.Method.Name);
            if (optauthCach.ContainsKey(authKey))
            {
                return optauthCach[authKey];
            }

            #region 直接从数据库获取授权规则
            long tracking = logger.BeginWriteTraceLog(LogLevel.Trace, m => m("初始化权限功能获取服务:dataSourceName:{0};userId:{1};functionCode:{2} ",_dataSourceName,userinfo.UserID,functionCode));
            DateTime starttime = DateTime.Now;
            AuthFunctionOptService funcos = new AuthFunctionOptService(this._dataSourceName,userinfo, functionCode);
            try
            {
                AuthorizeInfo info = null;
                // Any admin module covering this function grants unlimited access without reading
                // the rules.
                if (hasAdminModule(funcos.getAdminModules(), functionCode))
                {
                    info = new AuthorizeInfo(null);
                    info.allaccept = true;
                    info.dataState = AuthorizeDataState.Unlimited;
                    info.permission = true;
                }
                else
                {
                    if (getCondtionValue != null)
                    {
                        // The callback is registered before getOptRuleDict, so each rule's
                        // condition passes through it.
                        funcos.SetCondtionValueEvent(getCondtionValue);
                    }
                    info = AuthorizeInfo.Concat(funcos.getOptRuleDict().AuthorizeInfoDict.Values.ToArray());
                }
                
                // Null results are not cached.
                if (!optauthCach.ContainsKey(authKey)&&info!=null)
                {
                    optauthCach.Add(authKey, info);
                }
                logger.EndWriteTraceLog(tracking, LogLevel.Trace, m => m("获取权限信息完成！耗时:{0}", DateTime.Now - starttime));
                return info;
            }
            finally
            {
                // The service is disposed even when an exception propagates. There is no catch, so
                // AuthOptException reaches the caller unchanged.
                if (funcos != null)
                {
                    funcos.Dispose();
                }
            }
            #endregion
        }
        /// <summary>
        /// Matches only when the code starts with the module code plus ".": module "SYS" matches
        /// "SYS.User" but neither "SYSTEM.User" nor "SYS" alone.
        /// </summary>
        private bool hasAdminModule(string[] moduleCodes,string functionCode) {
            foreach (string moduleCode in moduleCodes) {
                string strcheck = moduleCode + ".";
                if (functionCode.StartsWith(strcheck)) {
                    return true;
                }
            }
            return false;
        }

        
        
        /// <summary>
        /// 获取用户授权信息
        /// </summary>
        public Dictionary<string, AuthorizeInfo> GetUserAuthorizeInfo(string userId, string[] functionCode)
        {
            // Unlike the single-function overload, user "0" gets null here rather than full
            // access.
            if (userId.Equals("0"))
            {
                return null;
            }
            
            Dictionary<string, List<AuthorizeInfo>> infolist = new Dictionary<string, List<AuthorizeInfo>>();
            #region 直接从数据库获取授权规则
            foreach (string funcCode in functionCode)
            {               
                AuthorizeInfo info = this.GetUserAuthorizeInfo(userId, funcCode);
                if (info == null) continue;
                // Results are grouped by entity type name so that rules for the same type can be
                // merged. Functions without a result are skipped.
                if (infolist.ContainsKey(info.TypeName))
                {
                    List<AuthorizeInfo> tmpinfolist = infolist[info.TypeName];
                    tmpinfolist.Add(info);
                }
                else
                {
                    List<AuthorizeInfo> tmpinfolist = new List<AuthorizeInfo>();
                    tmpinfolist.Add(info);
                    infolist.Add(info.TypeName, tmpinfolist);
                }
            }


            #endregion
            {
                // Stays null when no function produced a result, including when the array is
                // empty.
                Dictionary<string, AuthorizeInfo> retdata = null;
                foreach (string typeName in infolist.Keys)
                {
                    if (retdata == null)
                    {
                        retdata = new Dictionary<string, AuthorizeInfo>();
                    }
                    // One merged AuthorizeInfo per type name.
                    retdata.Add(typeName, AuthorizeInfo.Concat(infolist[typeName].ToArray()));
                }
                return retdata;
            }
        }


        /// <summary>
        /// 获取用户授权信息
        /// </summary>
        /// <param name="modulecode">模块编码</param>
        public Dictionary<string, AuthorizeInfo> GetAuthItemModuleInfo(string userid, string modulecode)
        {
            // Reads the module's functions from AuthCache after pointing it at this data source. A
            // null list becomes AuthOptException.
            UserRelationInfo userrelinfo = AuthFunctionOptService.getUserRelInfo(userid);
            Dictionary<string, AuthorizeInfo> retdata = new Dictionary<string, AuthorizeInfo>();
            AuthCache.SetDataSource(this._dataSourceName);
            FunctionInfo[] infolist = AuthCache.getFunctioninfoByModuleCode(modulecode);
            if (infolist == null)
            {
                throw new AuthOptException("000005$CAN_NOT_GET_AUTHITEMS");
            }

            foreach (FunctionInfo info in infolist)
            {
                OptRuleInfo optInfo = null;
                // This lambda only copies the flags, rule and type name. It builds no condition
                // expressions, and because its method name differs from getAuthConditionValue's,
                // it gets its own cache entries.
                AuthorizeInfo authinfo = this.getUserAuthorizeInfo(userrelinfo, info.FullCode, new getCondition((AuthorizeCondition condition, OptRuleInfo optinfo) =>
                {
                    condition.root.allaccept = optinfo.All;
                    condition.OptRuleInfo = optinfo;
                    condition.root.permission = !optinfo.Suspend;
                    condition.root.typename = !string.IsNullOrEmpty(condition.root.TypeName) ? condition.root.TypeName : optinfo.Function.DataItem.VALRELIOEntityTypeName;
                    
                     
                    optInfo =optinfo;
                    return condition;
                }));
                // A function with no result is still listed, marked as NoPermission.
                if (authinfo == null)
                {
                    authinfo = new AuthorizeInfo();
                    authinfo.permission = false;
                    authinfo.dataState = AuthorizeDataState.NoPermission;
                }
                // Keyed by FullCode, so two functions sharing a FullCode make Add throw.
                retdata.Add(info.FullCode, authinfo);
            }
            return retdata;
        }

         #region 权限解析方式
         /// <summary>
         /// 获取表达式形式的数据权限信息
         /// </summary>
        [Obsolete("此接口将不再使用，请使用GetUserAuthorizeInfo方法获取授权信息")]
        public AuthorizeInfo GetAuthItems(string userid, string functioncode)
        {
            List<AuthorizeInfo> infolist = new List<AuthorizeInfo>();
            OptRuleInfo optInfo = null;
            AuthorizeInfo info = this.getUserAuthorizeInfo(userid, functioncode, new getCondition((AuthorizeCondition condition, OptRuleInfo optinfo) =>
            {
                condition.root.allaccept = optinfo.All;
                condition.OptRuleInfo = optinfo;
                condition.root.permission = !optinfo.Suspend;
                condition.root.typename = !string.IsNullOrEmpty(condition.root.TypeName) ? condition.root.TypeName : optinfo.Function.DataItem.VALRELIOEntityTypeName;
                optInfo = optinfo;
                return condition;
            }));
             
            return info;
        }

         #endregion
    }
    
}
