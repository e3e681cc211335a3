/*
 * Reads authorization rules for one function and one user from the configured data source. The
 * user's departments, user ID, roles and role groups are turned into comma-separated ID lists,
 * cached lazily in fields, and joined by getConditionSqlStr into an OR-ed SQL fragment tagged with
 * object types 0 to 3. GetAdminModuleCodes uses that fragment to list admin module codes.
 * GetOptRuleDict puts it into a tiered script that falls back from function rules to
 * function-group rules to label-based resource rules, and turns each returned row into an
 * OptRuleInfo. Both queries open the connection only if it is closed, close it in finally, and
 * replace any failure with AuthOptException.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using VALRELIO.Org.DataService.Entities;
using VALRELIO.Auth.Entity;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.DataService;
using System.Data;
using System.Xml.Serialization;


using VALRELIO.Runtime.Common.Context;

using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// Holds one function and one user's relation info for its whole lifetime, so the condition
    /// strings built from them are computed once and reused by every query this instance runs.
    /// </summary>
    class AuthOptRuleService:IDisposable
    {
        private FunctionInfo functionInfo = null;
        private UserRelationInfo orgUserRelInfo = null;
        private string _dataSourceName;
        /// <summary>
        /// In these four caches null means "not computed yet" and an empty string means "the user
        /// has no items of this kind", so each list is built at most once even when it is empty.
        /// </summary>
        private string deptConditionstr = null;
        private string userConditonStr = null;
        private string roleConditonStr = null;
        private string roleGroupConditionStr = null;
     
        internal AuthOptRuleService(string datasourceName,FunctionInfo functionInfo, UserRelationInfo orgUserRelInfo)
        {
            this._dataSourceName = datasourceName;
            this.functionInfo = functionInfo;
            this.orgUserRelInfo = orgUserRelInfo;
        }

        /// <summary>
        /// Returns " or " once keyStr already holds a clause and a blank otherwise, so the first
        /// clause gets no leading operator.
        /// </summary>
        private string opStr(string sqlStr)
        {
            if (string.IsNullOrEmpty(sqlStr))
            {
                return "  ";
            }
            else
            {
                return " or ";
            }
        }
        /// <summary>
        /// Department ID list built from DeptItems on first read.
        /// </summary>
        private string deptidsConditionSqlStr
        {
            get
            {
                if (this.deptConditionstr == null)
                {
                    this.deptConditionstr = GetDeptIds(this.orgUserRelInfo.DeptItems);
                }
                return deptConditionstr;
            }
        }
        private string userConditonSqlStr
        {
            get
            {

                if (this.userConditonStr == null)
                {
                    // The user condition is the bare UserID, placed unquoted into the IN list just
                    // as the other lists are.
                    this.userConditonStr = this.orgUserRelInfo.UserID;
                }
                return userConditonStr;
            }
        }
        private string roleConditonSqlStr
        {
            get
            {

                if (this.roleConditonStr == null)
                {
                    this.roleConditonStr = this.GetRoleIDS(this.orgUserRelInfo.RoleItems);
                }
                return roleConditonStr;
            }
        }
        private string roleGroupConditonSqlStr
        {
            get
            {

                if (this.roleGroupConditionStr == null)
                {
                    this.roleGroupConditionStr = GetRoleGroupIds(this.orgUserRelInfo.RoleGroupItems);
                }
                return roleGroupConditionStr;
            }
        }

        /// <summary>
        /// op is a column prefix such as "opt." or "res." (or "" for none), put before both
        /// F_Object_ID and f_object_type. Each non-empty list adds a clause with its own
        /// placeholder {0} to {3}. Example with depts "5,6", user "u1", no roles or groups and op
        /// "opt.": ((opt.F_Object_ID in (5,6) and opt.f_object_type=0) or (opt.F_Object_ID in (u1)
        /// and opt.f_object_type=1)). When all four lists are empty, the result is "()".
        /// </summary>
        private string getConditionSqlStr(string op)
        {
            string deptstr = this.deptidsConditionSqlStr;
            string userstr = this.userConditonSqlStr;
            string rolestr = this.roleConditonSqlStr;
            string groupstr = this.roleGroupConditonSqlStr;
            string keyStr = "";
            if (!string.IsNullOrEmpty(deptstr))
            {
                keyStr += "(" + op + "F_Object_ID in ({0}) and " + op + "f_object_type=0) ";
            }
            if (!string.IsNullOrEmpty(userstr))
            {
                keyStr += this.opStr(keyStr) + " (" + op + "F_Object_ID in ({1}) and " + op + "f_object_type=1) ";
            }
            if (!string.IsNullOrEmpty(rolestr))
            {
                keyStr += this.opStr(keyStr) + " (" + op + "F_Object_ID in ({2}) and " + op + "f_object_type=2) ";
            }
            if (!string.IsNullOrEmpty(groupstr))
            {
                keyStr += this.opStr(keyStr) + " (" + op + "F_Object_ID in ({3}) and " + op + "f_object_type=3) ";
            }
            // The outer parentheses keep the OR-ed clauses grouped when callers append the
            // fragment after an AND.
            return string.Format("({0})",string.Format(keyStr, deptstr, userstr, rolestr,groupstr));
        }
        /// <summary>
        /// Returns F_OPT_FULL_CODE from every rule with F_OPT_TYPE=8 whose object matches any of
        /// the user's departments, user, roles or role groups. The result is an empty array when
        /// there are none.
        /// </summary>
        internal string[] GetAdminModuleCodes()
        {
          
            string str = @"SELECT F_OPT_FULL_CODE FROM T_AUTH_OPT_RULE WHERE F_OPT_TYPE=8 AND  {0} ";

            str = string.Format(str,this.getConditionSqlStr(""));

            GSqlDataAccess dataaccess = GSqlDataAccessFactory.GetDataAccess(_dataSourceName);
            List<string> codes = new List<string>();
            try
            {
                // An already-open connection is reused. The finally block still closes it in
                // either case.
                if (dataaccess.ConnState == System.Data.ConnectionState.Closed)
                    dataaccess.OpenDatabase();
                IDataReader datareader = dataaccess.SelectReader(str);
                while (datareader.Read())
                {
                    codes.Add(datareader["F_OPT_FULL_CODE"].ToString());
                }
                datareader.Close();
                return codes.ToArray();
            }
            catch
            {
                // Any failure, including one while reading, is replaced by this coded exception.
                // The original exception is not attached.
                throw new AuthOptException("000006$CAN_NOT_GET_OPT_AUTH_INFOS");
            }
            finally
            {
                dataaccess.CloseDatabase();
            }
        }

        

        /// <summary>
        /// Static logger shared by all instances. It is used for the timed trace in GetOptRuleDict.
        /// </summary>
        private static readonly Runtime.Common.Logging.IGTPLog logger = Runtime.Common.Logging.VALRELIOLogManager.GetLogger<AuthOptRuleService>();

        /// <summary>
        /// The script tries four tiers in order and returns rows from the first tier that has any:
        /// rules bound to the function ID; otherwise rules bound to its function group; otherwise
        /// resource rules matching the label ID and data item ID; otherwise resource rules whose
        /// label belongs to a label group with that label ID. When a rule has a template, the
        /// template's XML replaces its own rule text. Returns rules keyed without their type, and
        /// through optTypeRuleDict the same rules keyed with it.
        /// </summary>
        internal Dictionary<string,OptRuleInfo> GetOptRuleDict(out Dictionary<string, OptRuleInfo> optTypeRuleDict)
        {
            long tracking=logger.BeginWriteTraceLog(LogLevel.Trace,"开始从数据库获取授权数据");
            DateTime starttime = DateTime.Now;
            string sqlScript = @"DECLARE @Row_Count NUMBER(19,0);
                              select @Row_Count = COUNT(*) from T_AUTH_OPT_RULE where F_OPT_ID={0} and F_DEFAULT_RES=0 and {1};
                              if (@Row_Count>0) then
                                select 'opt' as opttype,opt.F_OPT_ID,opt.F_OBJECT_ID,opt.F_OBJECT_TYPE,opt.F_INHERIT,opt.F_ALL,opt.F_IS_SUSPEND,
			                    case when opt.F_OPT_TEMPLATE_ID  is null then
                                    opt.F_OPT_RULE 
                                else
                                    (select F_TEMPLATE_RULE_XML from T_AUTH_TEMPLATE where F_TEMPLATE_ID=opt.F_OPT_TEMPLATE_ID)
                                end AS F_OPT_RULE,
                                fun.F_LABEL,fun.F_RESOURCE_ID from T_AUTH_OPT_RULE opt 
                                inner join T_AUTH_FUNCTIONS fun on opt.F_OPT_ID =fun.F_FUNCTION_ID
                                where opt.F_DEFAULT_RES=0 and opt.F_OPT_ID={0} and {2};
                              else
                                select @Row_Count = COUNT(*) from T_AUTH_OPT_RULE where F_FN_GROUP_ID={3} and F_DEFAULT_RES=0 and {1};
                                if (@Row_Count>0) then
                                    select 'opt' as opttype,opt.F_OPT_ID,opt.F_OBJECT_ID,opt.F_OBJECT_TYPE,opt.F_INHERIT,opt.F_ALL,opt.F_IS_SUSPEND,
                                    case when opt.F_OPT_TEMPLATE_ID  is null then
                                        opt.F_OPT_RULE 
                                    else
                                        (select F_TEMPLATE_RULE_XML from T_AUTH_TEMPLATE where F_TEMPLATE_ID=opt.F_OPT_TEMPLATE_ID)
                                   end AS F_OPT_RULE,
                                   {4} as F_LABEL,fg.F_RESOURCE_ID from T_AUTH_OPT_RULE opt 
                                   inner join T_AUTH_FNGROUP fg on  opt.F_FN_GROUP_ID=fg.F_ID
                                   where opt.F_DEFAULT_RES=0 and fg.F_ID={3} and {2};
                                else
                                    select @Row_Count = COUNT(*) from T_AUTH_RESOURCE_RULE where F_LABEL={4} and F_RESOURCE_ID={5} and {1};
                                    if (@Row_Count>0) then
                                        select 'res' as opttype,null as F_OPT_ID,res.F_OBJECT_ID,res.F_OBJECT_TYPE,res.F_INHERIT,res.F_ALL,res.F_IS_SUSPEND,
			                            case when res.F_TEMPLATE_ID is null then
			                                res.F_RES_RULE 
			                            else
			                                (select F_TEMPLATE_RULE_XML from T_AUTH_TEMPLATE where F_TEMPLATE_ID=res.F_TEMPLATE_ID)
			                            end AS F_OPT_RULE,
                                        {4} as F_LABEL,res.F_RESOURCE_ID 
                                        from dbo.T_AUTH_RESOURCE_RULE res
                                        where res.F_LABEL={4} and res.F_RESOURCE_ID={5} and {6};
                                    else
                                        select 'res' as opttype,null as F_OPT_ID,res.F_OBJECT_ID,res.F_OBJECT_TYPE,res.F_INHERIT,res.F_ALL,res.F_IS_SUSPEND,
			                            case when res.F_TEMPLATE_ID is null then
			                                res.F_RES_RULE 
			                            else
			                                (select F_TEMPLATE_RULE_XML from T_AUTH_TEMPLATE where F_TEMPLATE_ID=res.F_TEMPLATE_ID)
			                            end AS F_OPT_RULE,
			                            res.F_LABEL,res.F_RESOURCE_ID 
			                            from T_AUTH_RESOURCE_RULE res inner join T_AUTH_LABEL_GROUP lg on res.F_LABEL=lg.F_VALUE
                                        where lg.F_LABEL={4} and res.F_RESOURCE_ID={5} and {6}; 
                                   end;
	                            end;
                            end;";
            // An empty group ID becomes -999, so the F_FN_GROUP_ID={3} comparisons in the script
            // still receive a value.
            string groupstr = functionInfo.FnGroup.Id.Trim().Equals("") ? "-999" : functionInfo.FnGroup.Id.Trim();
            string key = @"获取授权数据:
                                FunctionID:{0}
                                OrgCondtion:{1}
                                LabelId:{2}
                                DataItemId:{3}
                                groupstr:{4}
                                ";
            // Logs the same argument values that the script uses, for tracing which user condition
            // was applied.
            key = string.Format(key, functionInfo.FunctionID, this.getConditionSqlStr(""), functionInfo.Label.LabelId, functionInfo.DataItem.Id, groupstr);
            logger.WriteTraceLog(LogLevel.Trace, key);
  
            // Argument map: {0} function ID, {1} unprefixed condition used by the COUNT queries,
            // {2} condition on "opt." columns, {3} group ID, {4} label ID, {5} data item ID, {6}
            // condition on "res." columns.
            sqlScript = string.Format(sqlScript, functionInfo.FunctionID, this.getConditionSqlStr(""), this.getConditionSqlStr("opt."), groupstr, functionInfo.Label.LabelId, functionInfo.DataItem.Id, this.getConditionSqlStr("res."));
            GSqlDataAccess dataAccess = GSqlDataAccessFactory.GetDataAccess(_dataSourceName);
            try
            {
                if (dataAccess.ConnState == ConnectionState.Closed)
                {
                    dataAccess.OpenDatabase();
                }
                IDataReader dr = dataAccess.SelectReader(sqlScript);
                Dictionary<string, OptRuleInfo> result = new Dictionary<string, OptRuleInfo>();
                Dictionary<string, OptRuleInfo> result2 = new Dictionary<string, OptRuleInfo>();
                while (dr.Read())
                {
                    OptRuleInfo info = new OptRuleInfo();
                    // opttype is the literal 'opt' or 'res' written by the script branch that
                    // produced the row.
                    info.Type = dr["opttype"].ToString().Trim().Equals("opt") ? OptType.Opt : OptType.Res;
                    info.ObjectId = dr["F_OBJECT_ID"].ToString();
                    // F_OBJECT_TYPE holds the same 0 to 3 codes used in the condition clauses. A
                    // non-numeric value throws here and surfaces as AuthOptException.
                    info.ObjectType = (AuthorizationObjectType)int.Parse((dr["F_OBJECT_TYPE"].ToString()));
                    info.OptRuleXml = dr["F_OPT_RULE"].ToString();
                    string all = dr["F_ALL"].ToString();
                    // The flag columns accept "1" or "true" in any case, so both numeric and
                    // boolean column types work. Any other value, including the empty string from
                    // a database null, reads as false.
                    info.All = all == "1" || all.ToLower() == "true";
                    // Resource rows select null as F_OPT_ID, so FunctionId becomes an empty string
                    // for them.
                    info.FunctionId = dr["F_OPT_ID"].ToString();
                    string suspend = dr["F_IS_SUSPEND"].ToString();
                    info.Suspend = suspend == "1" || suspend.ToLower() == "true";
                    string inher = dr["F_INHERIT"].ToString();
                    info.Extend = inher == "1" || inher.ToLower() == "true";
                    info.ResourceId = dr["F_RESOURCE_ID"].ToString();
                    info.LabelValue = dr["F_LABEL"].ToString();
                    // key0 identifies a rule by object, object type, resource and label. key2 also
                    // appends the numeric OptType. For duplicate keys, the first row read is kept
                    // and later ones are ignored.
                    string key0 = info.ObjectId + "|" + ((int)info.ObjectType) + "|" + info.ResourceId + "|" + info.LabelValue;
                    string key2 = info.ObjectId + "|" + ((int)info.ObjectType) + "|" + info.ResourceId + "|" + info.LabelValue + "|"+((int)info.Type);
  
                    if (result.ContainsKey(key0) == false)
                    {
                        result.Add(key0, info);
                 
                    }
                    if (result2.ContainsKey(key2) == false)
                    {
                        result2.Add(key2, info);
                    }
                }
                dr.Close();
                // The out dictionary is assigned only on success. On failure the method throws
                // instead.
                optTypeRuleDict = result2;
                logger.EndWriteTraceLog(tracking, LogLevel.Trace, m => m("从数据库获取数据完成！耗时:{0}", DateTime.Now - starttime));
                return result;
            }
            catch
            {
                throw new AuthOptException("000006$CAN_NOT_GET_OPT_AUTH_INFOS");
            }
            finally
            {
                dataAccess.CloseDatabase();
            }
        }
        
        /// <summary>
        /// Joins the ObjectIds with commas and cuts the trailing comma, e.g. items 3 and 7 give
        /// "3,7". An empty array gives an empty string, which makes getConditionSqlStr leave that
        /// clause out.
        /// </summary>
        private string GetDeptIds(RelationItem[] list)
        {
            if (list.Length < 1)
            {
                return string.Empty;
            }
            string strIDs = "";
            foreach (RelationItem deptItem in list)
            {
                strIDs = strIDs + (deptItem.ObjectId + ",");
            }
            strIDs = strIDs.Substring(0, strIDs.Length - 1);
            return strIDs;
        }

        /// <summary>
        /// Same joining rule as GetDeptIds, applied to role groups.
        /// </summary>
        private string GetRoleGroupIds(RelationItem[] list)
        {
            if (list.Length < 1)
            {
                return string.Empty;
            }
            string strIDs = "";
            foreach (RelationItem deptItem in list)
            {
                strIDs = strIDs + (deptItem.ObjectId + ",");
            }
            strIDs = strIDs.Substring(0, strIDs.Length - 1);
            return strIDs;
        }

        /// <summary>
        /// Same joining rule, applied to roles.
        /// </summary>
        private string GetRoleIDS(RelationItem[] infos)
        {
            if (infos.Length < 1)
            {
                return string.Empty;
            }
            string strRole = "";
            foreach (RelationItem role in infos)
            {
                strRole = strRole + (role.ObjectId + ",");
            }
            strRole = strRole.Substring(0, strRole.Length - 1);
            return strRole;
        }

        /// <summary>
        /// Same joining rule for a plain string list: "a" and "b" give "a,b", and an empty list
        /// gives an empty string.
        /// </summary>
        private string GetIDS(List<string> list)
        {
            if (list.Count < 1)
            {
                return string.Empty;
            }
            string strIDs = "";
            foreach (string deptItem in list)
            {
                strIDs = strIDs + (deptItem + ",");
            }
            strIDs = strIDs.Substring(0, strIDs.Length - 1);
            return strIDs;
        }
        
        /// <summary>
        /// Only calls GC.SuppressFinalize on the held objects and on itself. No connection is held
        /// here, since each query closes its own.
        /// </summary>
        public void Dispose()
        {
            if (this.functionInfo != null)
            {
                GC.SuppressFinalize(this.functionInfo);
            }
            if (this.orgUserRelInfo != null)
            {
                GC.SuppressFinalize(this.orgUserRelInfo);
            }
            GC.SuppressFinalize(this);
        }
    }
}
