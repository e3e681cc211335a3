/*
 * Reads function items from the authorization tables of a configurable data source, each joined
 * with its data resource and its function group, and keeps a lock-guarded dictionary of user
 * relations keyed by user id. Both public lookups go through one query method. That method appends
 * a WHERE condition to a shared SELECT, binds the code as a parameter, and maps each row into a
 * FunctionInfo with a nested ResourceInfo and FnGroupInfo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using VALRELIO.Auth.Entity;
using VALRELIO.Org.DataService.Entities;
using VALRELIO.Runtime.DataService;

namespace VALRELIO.Auth.Core.Cache
{
    /// <summary>
    /// 权限数据缓存：功能项从权限表读取
    /// </summary>
    public static class AuthCache
    {
        /// <summary>
        /// Read on every query in getFunctionInfos, so SetDataSource takes effect from the next
        /// lookup on.
        /// </summary>
        private static string dataSourceName = "valrelio_org";
        /// <summary>
        /// Keyed by user id; every access locks on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, UserRelationInfo> userInfos = new Dictionary<string, UserRelationInfo>();

        /// <summary>
        /// The text ends in WHERE, so a caller must append a condition. The LEFT JOINs keep
        /// functions that have no resource or no group, and the joined columns then read as DBNull.
        /// R_MODULE_CODES uses GROUP_CONCAT, as in MySQL and MariaDB, to put every module code tied
        /// to the function's resource into one comma-separated string.
        /// </summary>
        private const string FunctionSql = @"SELECT f.F_FUNCTION_ID, f.F_FULL_CODE, f.F_DISPLAY_NAME, f.F_MODULE_CODE, f.F_LABEL, f.F_RESOURCE_ID, f.F_FNGROUP_ID,
    f.F_INSTANCE_SELECTABLE, f.F_COLUMNS_SELECTABLE, f.F_CONDITION_SELECTABLE,
    r.F_FULLCODE, r.F_NAME AS R_NAME, r.F_DESCRIPT, r.F_ADAPTER_TYPE, r.F_ADAPTER_NAME, r.F_IMAGE_PROPERTY, r.F_IMAGE_TYPE, r.F_IMAGE_TARGET,
    r.F_INSTANCE_SELECTABLE AS R_INSTANCE_SELECTABLE, r.F_COLUMNS_SELECTABLE AS R_COLUMNS_SELECTABLE, r.F_CONDITION_SELECTABLE AS R_CONDITION_SELECTABLE,
    (SELECT GROUP_CONCAT(m.F_MODULE_CODE) FROM T_AUTH_RES_MODULE_REL m WHERE m.F_DATARESOURCE_ID = f.F_RESOURCE_ID) AS R_MODULE_CODES,
    g.F_NAME AS G_NAME, g.F_GROUP_TYPE, g.F_IS_SELECT_ABLE, g.F_RESOURCE_ID AS G_RESOURCE_ID
FROM T_AUTH_FUNCTIONS f
LEFT JOIN T_AUTH_RESOURCE r ON r.F_RESOURCE_ID = f.F_RESOURCE_ID
LEFT JOIN T_AUTH_FNGROUP g ON g.F_ID = f.F_FNGROUP_ID
WHERE ";

        /// <summary>
        /// 设置权限数据源
        /// </summary>
        public static void SetDataSource(string name)
        {
            dataSourceName = name;
        }

        /// <summary>
        /// 获取功能项，不存在时为null
        /// </summary>
        public static FunctionInfo getFunctionInfo(string fullCode)
        {
            // Several rows with one full code give the first row in F_FUNCTION_ID order.
            FunctionInfo[] infos = getFunctionInfos("f.F_FULL_CODE = @code", fullCode);
            return infos.Length > 0 ? infos[0] : null;
        }

        /// <summary>
        /// 获取模块下的功能项，模块没有功能项时为null
        /// </summary>
        public static FunctionInfo[] getFunctioninfoByModuleCode(string moduleCode)
        {
            // An empty result becomes null rather than an empty array, so callers must check for
            // null.
            FunctionInfo[] infos = getFunctionInfos("f.F_MODULE_CODE = @code", moduleCode);
            return infos.Length > 0 ? infos : null;
        }

        /// <summary>
        /// 获取缓存的用户关系，没有时为null
        /// </summary>
        public static UserRelationInfo getUserInfo(string userId)
        {
            lock (userInfos)
            {
                UserRelationInfo info;
                return userInfos.TryGetValue(userId, out info) ? info : null;
            }
        }

        private static FunctionInfo[] getFunctionInfos(string condition, string code)
        {
            List<FunctionInfo> infos = new List<FunctionInfo>();
            GSqlDataAccess dataAccess = GSqlDataAccessFactory.GetDataAccess(dataSourceName);
            try
            {
                // Opening inside the try means CloseDatabase in finally runs even when the open or
                // the read throws.
                dataAccess.OpenDatabase();
                using (IDataReader dr = dataAccess.SelectReader(FunctionSql + condition + " ORDER BY f.F_FUNCTION_ID", new Dictionary<string, object> { { "@code", code } }))
                {
                    while (dr.Read())
                    {
                        // NULL columns become "" through text and false through flag, so a
                        // function without a resource or group still gets non-null ResourceInfo
                        // and FnGroupInfo objects with empty fields. F_LABEL has no DBNull check,
                        // and Convert.ToInt32 throws on DBNull. ModuleCodes "M1,M2" splits to
                        // {"M1","M2"}, while NULL, which GROUP_CONCAT gives when no module row
                        // matches, leaves it null. A NULL F_GROUP_TYPE gives 0.
                        infos.Add(new FunctionInfo
                        {
                            FunctionID = text(dr["F_FUNCTION_ID"]),
                            FullCode = text(dr["F_FULL_CODE"]),
                            DisplayName = text(dr["F_DISPLAY_NAME"]),
                            ModuleCode = text(dr["F_MODULE_CODE"]),
                            Label = new AuthLabel { LabelId = Convert.ToInt32(dr["F_LABEL"]) },
                            InstanceSelectAble = flag(dr["F_INSTANCE_SELECTABLE"]),
                            ColumnSelectAble = flag(dr["F_COLUMNS_SELECTABLE"]),
                            ConditonSelectAble = flag(dr["F_CONDITION_SELECTABLE"]),
                            DataItem = new ResourceInfo
                            {
                                Id = text(dr["F_RESOURCE_ID"]),
                                FullCode = text(dr["F_FULLCODE"]),
                                Name = text(dr["R_NAME"]),
                                SerializeStr = text(dr["F_DESCRIPT"]),
                                AdapterType = text(dr["F_ADAPTER_TYPE"]),
                                AdapterName = text(dr["F_ADAPTER_NAME"]),
                                MapPropertyName = text(dr["F_IMAGE_PROPERTY"]),
                                MapTypeName = text(dr["F_IMAGE_TYPE"]),
                                MapSerializeStr = text(dr["F_IMAGE_TARGET"]),
                                InstanceSelectAble = flag(dr["R_INSTANCE_SELECTABLE"]),
                                ColumnSelectAble = flag(dr["R_COLUMNS_SELECTABLE"]),
                                ConditonSelectAble = flag(dr["R_CONDITION_SELECTABLE"]),
                                ModuleCodes = dr["R_MODULE_CODES"] == DBNull.Value ? null : text(dr["R_MODULE_CODES"]).Split(',')
                            },
                            FnGroup = new FnGroupInfo
                            {
                                Id = text(dr["F_FNGROUP_ID"]),
                                Name = text(dr["G_NAME"]),
                                GroupType = dr["F_GROUP_TYPE"] == DBNull.Value ? 0 : Convert.ToInt32(dr["F_GROUP_TYPE"]),
                                IsSelectAble = flag(dr["F_IS_SELECT_ABLE"]),
                                DataItem = new ResourceInfo { Id = text(dr["G_RESOURCE_ID"]) }
                            }
                        });
                    }
                }
            }
            finally
            {
                dataAccess.CloseDatabase();
            }
            return infos.ToArray();
        }

        /// <summary>
        /// DBNull becomes "" and anything else its ToString; ADO.NET readers return DBNull.Value,
        /// not null, for NULL columns.
        /// </summary>
        private static string text(object value)
        {
            return value == DBNull.Value ? "" : value.ToString();
        }

        /// <summary>
        /// DBNull reads as false; otherwise Convert.ToBoolean applies, so a numeric 1 gives true
        /// and 0 gives false.
        /// </summary>
        private static bool flag(object value)
        {
            return value != DBNull.Value && Convert.ToBoolean(value);
        }
    }
}
