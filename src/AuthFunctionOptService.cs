/*
 * Builds the set of operation-permission rules that apply to one user for one function. The
 * constructor resolves the user's organisation relations, fetches the function from AuthCache, and
 * loads three things from AuthOptRuleService: a main rule dictionary, an extend dictionary and the
 * admin module codes. getOptRuleDict then visits the user, the user's posts or departments, the
 * roles and the role groups. It looks each one up by a ConstructKeys key and adds each rule that
 * is neither suspended nor already present to one AuthorizeInfos. Department and role-group
 * lookups climb parent items recursively and switch to the extend dictionary after a rule with
 * Extend set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VALRELIO.Auth.Core;
using VALRELIO.Auth.Core.Cache;
using VALRELIO.Auth.Entity;
using VALRELIO.Org.DataService.Entities;
using VALRELIO.Runtime.Common;
using VALRELIO.Org.DataService;
using VALRELIO.Runtime.Common.Context;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 用户功能权限控制
    /// </summary>
    internal class AuthFunctionOptService : IDisposable
    {
        private string _userId; // 用户ID
        private string _functionCode; // 功能代码
        /// <summary>
        /// Main rules keyed by ConstructKeys.OptRuleKey and filled once by the constructor; optDict
        /// points to the same dictionary and is the one getOptRuleInfo reads.
        /// </summary>
        private Dictionary<String, OptRuleInfo> _optDict; // 权限字典
        /// <summary>
        /// Extend rules from the out argument of GetOptRuleDict, keyed by an OptRuleKey followed by
        /// "|" and an integer OptType; only getOptRuleExtendInfo reads it.
        /// </summary>
        private Dictionary<string, OptRuleInfo> _optTypeDict;
        private string[] adminModules;
        private VALRELIO.Auth.Entity.FunctionInfo functionInfo;
        private UserRelationInfo orgUserRelInfo;
        private Dictionary<string, OptRuleInfo> optDict;


        /// <param name="userId">用户ID</param>
        /// <param name="functionCode">功能代码</param>
        internal AuthFunctionOptService(string dataSourceName,string userId, string functionCode)
            : this(dataSourceName,getUserRelInfo(userId), functionCode)
        {

        }

        /// <summary>
        /// getFunctionInfo sets AuthCache to this source again before its lookup, so the function
        /// is read from the same source that AuthOptRuleService is given.
        /// </summary>
        private string _dataSourceName = "valrelio_org";
        /// <summary>
        /// The steps depend on each other: the data source is set before getFunctionInfo, and
        /// functionInfo and orgUserRelInfo are assigned before AuthOptRuleService is built from
        /// them. A null user, an empty function code or a function that AuthCache can't find each
        /// raise AuthOptException before any rule is loaded.
        /// </summary>
        internal AuthFunctionOptService(string dataSourceName,UserRelationInfo userInfo, string functionCode)
        {
            // An empty or null name keeps the default "valrelio_org" and leaves AuthCache on
            // whatever source it last had.
            if (!String.IsNullOrEmpty(dataSourceName)) {
                _dataSourceName = dataSourceName;
                AuthCache.SetDataSource (dataSourceName);
            }

            if (userInfo == null)
                throw new AuthOptException("000001$NULL_USERID");
            _userId = userInfo.UserID;

            if (String.IsNullOrEmpty(functionCode))
                throw new AuthOptException("000002$NULL_FUNCTION_CODE");
            _functionCode = functionCode;

            functionInfo = getFunctionInfo();
            orgUserRelInfo = userInfo;
            Dictionary<string, OptRuleInfo> optExtendDict = new Dictionary<string, OptRuleInfo> ();
            // The rule service is disposed as soon as both reads are done; only the dictionaries
            // and the admin module codes it returned are kept.
            using (AuthOptRuleService authOptRuleSrv = new AuthOptRuleService(_dataSourceName,functionInfo, orgUserRelInfo)) {
                _optDict = authOptRuleSrv.GetOptRuleDict(out optExtendDict);
                adminModules = authOptRuleSrv.GetAdminModuleCodes();
            }
            _optTypeDict = optExtendDict;
            optDict = _optDict;
        }

        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<AuthFunctionOptService>();
        /// <summary>
        /// Returns the array read in the constructor itself, not a copy.
        /// </summary>
        internal string[] getAdminModules() {
            return adminModules;
        }

        private static object userInfoLock = new object();

        private event getCondition getCondtionValueEvent;
        /// <summary>
        /// Replaces any earlier handler instead of adding one. It must be set before
        /// getOptRuleDict, because getNewAuthinfo attaches the handler to each AuthorizeInfo at the
        /// moment it is built.
        /// </summary>
        internal void SetCondtionValueEvent(getCondition getConditionValueEvent)
        {
            getCondtionValueEvent = getConditionValueEvent;
        }

        /// <summary>
        /// The Key checks keep each rule once even when several start points reach it. For example,
        /// two posts in sibling departments that both climb to the same parent department add that
        /// parent's rule only once. Suspended rules are never added, and a fresh AuthorizeInfos is
        /// built on each call.
        /// </summary>
        internal AuthorizeInfos getOptRuleDict() {
            logger.WriteTraceLog(LogLevel.Trace, string.Format("获取用户{0}功能:{1}权限", this._userId, this._functionCode));
            AuthorizeInfos authInfos = new AuthorizeInfos(orgUserRelInfo);

            logger.WriteTraceLog(LogLevel.Trace, "获取人员授权信息");
            ConstructKeys keys = ConstructKeys.getConstructKeys(orgUserRelInfo.UserID, AuthorizationObjectType.User, functionInfo);
            OptRuleInfo oinfo = getOptRuleInfo(keys.OptRuleKey);
            logger.WriteTraceLog(LogLevel.Trace, string.Format("获取UserRel:{0}授权信息", this.orgUserRelInfo.UserID));
            if ( (oinfo != null) && (!authInfos.AuthorizeInfoDict.ContainsKey(oinfo.Key))
                && (!authInfos.AuthorizeInfoDict.ContainsKey(oinfo.Key))) {
                if(!oinfo.Suspend)
                    authInfos.AddAuthorizeInfo(oinfo.Key, getNewAuthinfo(oinfo), oinfo);
            }

            // A department in which the user holds posts is entered through those posts; a
            // department with none is entered directly. addDeptOptInfo then climbs parent items
            // from there.
            if (orgUserRelInfo.UserRelDeptItems != null) {
                logger.WriteTraceLog(LogLevel.Trace, "获取部门授权信息");
                foreach (RelationItem deptinfo in orgUserRelInfo.UserRelDeptItems) {
                    if (orgUserRelInfo.GetPostByDept(deptinfo.ObjectId).Length > 0) {
                        foreach (RelationItem post in orgUserRelInfo.GetPostByDept(deptinfo.ObjectId)) {
                            addDeptOptInfo(post, authInfos, OptType.Opt, false);
                        }
                    }
                    else {
                        addDeptOptInfo(deptinfo, authInfos, OptType.Opt, false);
                    }
                }
            }
             

            // A role rule with Extend set also pulls in its parent role group, looked up in the
            // main dictionary because isExtend is false on that first call.
            if (orgUserRelInfo.RoleItems.Length > 0) {
                logger.WriteTraceLog(LogLevel.Trace, "获取角色授权信息");
                foreach (RelationItem role in orgUserRelInfo.RoleItems) {
                    keys = ConstructKeys.getConstructKeys(role.ObjectId, AuthorizationObjectType.Role, functionInfo);
                    OptRuleInfo info = getOptRuleInfo(keys.OptRuleKey);
                    if ((info != null) && (!authInfos.AuthorizeInfoDict.ContainsKey(info.Key))) {
                        if (!info.Suspend) {
                            logger.WriteTraceLog(LogLevel.Trace, string.Format("加载角色{0}授权信息", (object)role));
                            authInfos.AddAuthorizeInfo(info.Key, getNewAuthinfo(info), info);
                            if (info.Extend) {
                                addRoleGroupOptInfo(role.ParentItem, authInfos, OptType.Opt, false);
                            }
                        }
                    }
                }
            }

            // Role groups linked to the user are walked as well, whether or not a role rule
            // already reached them; the Key check drops the repeats.
            if (orgUserRelInfo.UserRelRoleGroupItems.Length > 0) {
                foreach (RelationItem rg in orgUserRelInfo.UserRelRoleGroupItems) {
                    addRoleGroupOptInfo(rg, authInfos, OptType.Opt, false);
                }
            }

            return authInfos;
        }

        private void setOptInfoLoggerInfo(OptRuleInfo info){
                string log = @"获取有效授权信息:
                                  Type:{0}
                                  Suspend:{1}
                                  RuleId:{2}
                                  ResourceId:{3}
                                  OptRuleXml:{4}
                                  ObjectType:{5}
                                  ObjectId:{6}
                                  LabelValue:{7}
                                  GroupId:{8}
                                  FunctionId:{9}
                                  Extend:{10}
                                  DefaultRes:{11}
                                  All:{12}
            ";
                log = string.Format(log, info.Type.ToString(), info.Suspend.ToString(), info.RuleId, info.ResourceId, info.OptRuleXml, info.ObjectType.ToString(), info.ObjectId, info.LabelValue, info.GroupId, info.FunctionId, info.Extend.ToString(), info.DefaultRes.ToString(), info.All.ToString ());
                logger.WriteTraceLog(LogLevel.Trace, log);
        }
        /// <summary>
        /// Turns one rule into an AuthorizeInfo. The condition handler and a handler returning this
        /// rule are attached to a fresh instance, which is then passed to JsonSerializer.ToObject
        /// together with OptRuleXml. Every caller here passes only unsuspended rules, so permission
        /// ends up true and allaccept mirrors All.
        /// </summary>
        private AuthorizeInfo getNewAuthinfo(OptRuleInfo optinfo)
        {
            getOptInfo getoptinfo = null;
            setOptInfoLoggerInfo (optinfo);
            AuthorizeInfo info = new AuthorizeInfo();
            if (getCondtionValueEvent != null) {
                info.getCondtionValueEvent += getCondtionValueEvent;
                info.getOptInfoEvent += getoptinfo = () => {
                    return optinfo;
                };
            }
            if (!String.IsNullOrEmpty(optinfo.OptRuleXml)) {
                info = Serialization.JsonSerializer.ToObject<AuthorizeInfo>(info, optinfo.OptRuleXml);
            }
            // With no OptRuleXml, the rule's All flag decides. All false gives dataState
            // NoPermission; All true leaves dataState as it is and sets allaccept true below.
            if (String.IsNullOrEmpty(optinfo.OptRuleXml)&&!optinfo.All) {
                        info.dataState = AuthorizeDataState.NoPermission;
                        info.typename = optinfo.Function.DataItem.VALRELIOEntityTypeName;
            }

            // Keeps a type name supplied by the parsed rule and otherwise falls back to the
            // function data item's entity type name.
            info.typename =string.IsNullOrEmpty(info.TypeName)?optinfo.Function.DataItem.VALRELIOEntityTypeName: info.TypeName;

            //设置是否授权
            info.allaccept = optinfo.All;
            info.permission = !optinfo.Suspend;
            return info;
        }

        /// <summary>
        /// Resolves the rule for a department or post and climbs to its parent. If no rule is
        /// found, the parent is tried in the same mode, so departments without rules are passed
        /// over. If the rule has Extend set, the parent is tried in extend mode with the rule's
        /// Type. Any other rule ends the climb, as does an item with no ParentItem.
        /// </summary>
        private void addDeptOptInfo(RelationItem deptinfo, AuthorizeInfos infos, OptType optType, bool isExtend )
        {
            ConstructKeys keys = ConstructKeys.getConstructKeys(deptinfo.ObjectId, AuthorizationObjectType.Dept, functionInfo);
            OptRuleInfo info = null;
            if (isExtend) {
                // Extend lookups add the type to the key: an OptRuleKey of "K" with an OptType of
                // value 1 is looked up as "K|1" in _optTypeDict.
                info = getOptRuleExtendInfo(keys.OptRuleKey + "|" + ((int)optType));
            } else {
                info = getOptRuleInfo(keys.OptRuleKey);
            }

            if (info != null) {
                    if (!infos.AuthorizeInfoDict.ContainsKey(info.Key)) {
                        if (!info.Suspend) {
                            logger.WriteTraceLog(LogLevel.Trace, string.Format("加载部门{0}授权数据", (object)deptinfo.ObjectName));
                            infos.AddAuthorizeInfo(info.Key, getNewAuthinfo(info), info);
                        }
                    }
                    // Unlike the role-group walk, a suspended department rule with Extend set
                    // still lets the climb go on to its parent.
                    if (info.Extend && deptinfo.ParentItem != null) {
                        addDeptOptInfo(deptinfo.ParentItem, infos, info.Type, true);
                    }
            } else {
                if (deptinfo.ParentItem != null) {
                    addDeptOptInfo(deptinfo.ParentItem, infos, optType, isExtend);
                }
            }
        }

        /// <summary>
        /// Same climb as addDeptOptInfo, but over role groups; a found rule continues the climb
        /// only when it is extended and not suspended.
        /// </summary>
        private void addRoleGroupOptInfo(RelationItem rginfo, AuthorizeInfos infos, OptType optType, bool isExtend) {
            ConstructKeys keys = ConstructKeys.getConstructKeys(rginfo.ObjectId, AuthorizationObjectType.RoleGroup, functionInfo);
            OptRuleInfo info = null;
            if (isExtend) {
                info = getOptRuleExtendInfo(keys.OptRuleKey + "|" + ((int)optType));
            } else {
                info = getOptRuleInfo(keys.OptRuleKey);
            }
            if (info != null) {
                    if (!infos.AuthorizeInfoDict.ContainsKey(info.Key)) {
                        if (!info.Suspend)
                        {
                            logger.WriteTraceLog(LogLevel.Trace, string.Format("加载角色组{0}授权数据", (object)rginfo.ObjectName));
                            infos.AddAuthorizeInfo(info.Key, getNewAuthinfo(info), info);
                        }
                    }
                    if (info.Extend && rginfo.ParentItem != null && !info.Suspend) {
                        addRoleGroupOptInfo(rginfo.ParentItem, infos, info.Type, true);
                    }
            } else {
                if (rginfo.ParentItem != null) {
                    addRoleGroupOptInfo(rginfo.ParentItem, infos, optType, isExtend);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown key. A rule that is found gets Key set to the lookup key and
        /// FunctionCode set to this instance's function before it is returned.
        /// </summary>
        private OptRuleInfo getOptRuleExtendInfo(string key)
        {
            OptRuleInfo info = null;
            if (_optTypeDict.Keys.Contains(key))
            {
                info = _optTypeDict[key];
                info.Key = key;
                info.FunctionCode = _functionCode;
            }

            return info;
        }
        private OptRuleInfo getOptRuleInfo(string key)
        {
            
            logger.WriteTraceLog(LogLevel.Trace, string.Format("获取授权数据,key={0}", key));
            OptRuleInfo info = null;
            if (optDict.Keys.Contains(key))
            {
                 info = optDict[key];
                info.Key=key;
                 info.FunctionCode = _functionCode;
            }
          
            return info;
        }



        private VALRELIO.Auth.Entity.FunctionInfo getFunctionInfo() {
            VALRELIO.Auth.Entity.FunctionInfo funcinfo = null;
            AuthCache.SetDataSource(_dataSourceName);
            funcinfo = AuthCache.getFunctionInfo(_functionCode);
            if (funcinfo == null)
                throw new AuthOptException("000003$CAN_NOT_GET_FUNCTION_DATA");
            return funcinfo;
        }

        /// <summary>
        /// User "0" gets an empty relation record with no organisation lookup. Otherwise the
        /// session context's record is tried first when it is this user's, then the cache, then
        /// the data service.
        /// </summary>
        internal static UserRelationInfo getUserRelInfo(string userid) {
            #region 调试代码
            long key = logger.BeginWriteTraceLog(LogLevel.Trace, string.Format("获取当前用户:{0}的相关信息", userid));
            DateTime begintime = DateTime.Now;
            #endregion
            if (String.IsNullOrEmpty(userid))
                throw new AuthOptException("000001$NULL_USERID");
            UserRelationInfo userrelinfo = null;
            if (userid.Equals("0"))
            {
                userrelinfo = new UserRelationInfo();
                userrelinfo.UserID = "0";
                return userrelinfo;
            }
            // The static lock serialises lookups across every instance and thread, so the session
            // read, the cache check and the data service call run one at a time.
            lock (userInfoLock)
            {
                // The record under OrgContext/OrgInfo in the session context is reused only when
                // its UserID equals the id asked for.
                if (DataContextManager.SessionContext != null)
                    userrelinfo = ((DataContextDictionary)DataContextManager.SessionContext).GetValue(new string[] { "OrgContext", "OrgInfo" }) as UserRelationInfo;
                if (userrelinfo != null && userid.Equals(userrelinfo.UserID))
                {
                    #region 调试代码
                    logger.EndWriteTraceLog(key, LogLevel.Trace, m => m("获取人员信息结束。耗时:{0}", DateTime.Now - begintime));
                    #endregion
                    return userrelinfo;
                }
                logger.WriteTraceLog(LogLevel.Trace, "上下文中没有相关信息，通过接口获取");
                if (AuthCache.getUserInfo(userid) == null)
                {
                    // long.Parse throws on an id that is not a whole number in the long range. The
                    // fetched record is stamped with the string id, and a record without a primary
                    // department or department list raises CAN_NOT_GET_USER_DATA.
                    userrelinfo = DataService.Instance.GetUserRels(long.Parse(userid));
                    userrelinfo.UserID = userid;
                    if (userrelinfo.PrimaryDept == null || userrelinfo.DeptItems == null)
                        throw new AuthOptException("000004$CAN_NOT_GET_USER_DATA");
                    logger.EndWriteTraceLog(key, LogLevel.Trace, m => m("获取人员信息结束。耗时:{0}", DateTime.Now - begintime));
                    return userrelinfo;
                }
                else
                {
                    return AuthCache.getUserInfo(userid);
                }
            }

        }

        #region IDisposable 成员

        public void Dispose()
        {
            if (functionInfo != null)
                GC.SuppressFinalize(functionInfo);

            if (orgUserRelInfo != null)
                GC.SuppressFinalize(orgUserRelInfo);

            if (_optDict != null)
                GC.SuppressFinalize(_optDict);

            if (_optTypeDict != null)
                GC.SuppressFinalize(_optTypeDict);

            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
