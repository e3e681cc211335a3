/*
 * Builds SQL script text that registers or removes authorization items (function groups, data
 * resources, resource-module links and functions), and caches WCF channels to the registration
 * service by URL. SetAuthDataItemModuleCodes merges the module codes of items that share a
 * data-item full code, and RegServiceClient.RegAuthItem calls it before sending.
 * GetRegFunctionScript comes in two forms, and each emits a variable-declaring header, one block
 * per item from the matching GetFunctionScript overload, and a closing section. The per-item
 * blocks read and write the header's variables (@GROUP_MAX_ID, @RESOURCE_MAX_ID, the *_INSERT_NUM
 * counters), so they are only valid inside the script the public methods build, in that order.
 * Nothing here runs the SQL; callers get text back.
 */
namespace VALRELIO.Auth.Service
{
    using System;
    using System.Collections.Generic;
    using VALRELIO.Auth.Service.AuthRegServiceReference;
    using System.ServiceModel;
    using VALRELIO.Auth.Entity;
    using System.Text;
    using System.Linq;
    using System.ServiceModel.Channels;

    /// <summary>
    /// 客户端调用权限平台的服务
    /// </summary>
    public static class RegAuthItemServiceProxy
    {
        /// <summary>
        /// 服务字典
        /// </summary>
        static Dictionary<string, IRegService> ServiceDict = new Dictionary<string,IRegService>();

        /// <summary>
        /// 获取客户端服务代理
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static IRegService GetService(string Url)
        {
            // Channels are cached in the static ServiceDict, so every caller that passes the same
            // base URL shares one channel instance.
            try
            {
                // The fixed service path is appended before the lookup, so the dictionary key is
                // the full address; base URLs that differ even by a trailing slash get separate
                // entries.
                Url += "/Auth/Service/RegService.svc?wsdl";
                if (!ServiceDict.ContainsKey(Url))
                {
                    // The channel uses a default BasicHttpBinding, and only the channel is kept,
                    // not its ChannelFactory.
                    IRegService svc = new ChannelFactory<IRegService>(new BasicHttpBinding(), new EndpointAddress(Url)).CreateChannel();
                    ServiceDict.Add(Url, svc);
                }
                return ServiceDict[Url];
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 转换为SQL字符串常量中的文本（单引号成对）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(object value)
        {
            // Doubles each single quote so the value can sit inside '...' in the generated SQL,
            // e.g. a'b becomes a''b. A null value stays null, and string.Format renders it as an
            // empty string, so the literal becomes ''.
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// 把项目中动态生成的权限项卸载掉
        /// </summary>
        /// <param name="infos"></param>
        /// <returns></returns>
        public static string UnPublishAuthDataItem(FunctionInfo[] infos)
        {
            string sql = "";
            // Each item gets three deletes keyed by its function full code, in child-to-parent
            // order: rule details first, then the rules that own them, then the function rows.
            string format =@"
                                           DELETE T_AUTH_OPT_RULE_DETAIL WHERE F_OPT_RULE_ID IN (SELECT F_RULE_ID FROM  T_AUTH_OPT_RULE WHERE F_OPT_ID IN (SELECT F_FUNCTION_ID FROM  T_AUTH_FUNCTIONS WHERE F_FULL_CODE='{0}'));
                                           DELETE T_AUTH_OPT_RULE WHERE F_OPT_ID IN (SELECT F_FUNCTION_ID FROM  T_AUTH_FUNCTIONS WHERE F_FULL_CODE='{0}');
                                           DELETE  T_AUTH_FUNCTIONS WHERE  F_FULL_CODE='{0}';
                                    ";
            // An empty array yields an empty string; the statements are only concatenated here and
            // never run.
            foreach (var fun in infos)
            {
                sql += string.Format(format, SqlText(fun.FullCode));
            }
            return sql;
        }

        /// <summary>
        /// 设置数据项的模块，如果存在相同的数据项，会把本次注册的模块代码并进去，最终只能存储一个相同的数据项
        /// </summary>
        /// <param name="infos"></param>
        public static void SetAuthDataItemModuleCodes(FunctionInfo[] infos)
        {
            //获取数据项全编码和对应的权限项集
            Dictionary<string, List<FunctionInfo>> dict = new Dictionary<string, List<FunctionInfo>>();
            // Items are grouped by their data item's FullCode, so info.DataItem must not be null
            // for any item that is not skipped.
            foreach (var info in infos)
            {
                //如果是插入左树节点的权限项，不需要注册数据项
                if (info.Label.LabelId == 32)
                {
                    // Skipped items are neither added to dict nor touched, so they keep whatever
                    // ModuleCodes they already had.
                    continue;
                }
                if (dict.ContainsKey(info.DataItem.FullCode))
                {
                    // A later item with an already seen full code joins that group, and the
                    // distinct module list is rebuilt from the whole group.
                    List<FunctionInfo> lstInfo=dict[info.DataItem.FullCode];
                    lstInfo.Add(info);
                    // Example: two items with full code "A" of the modules "M1" and "M2" both get
                    // ModuleCodes {"M1","M2"}.
                    string[] strModuleCodes = lstInfo.Select(fun => fun.ModuleCode).Distinct().ToArray();

                    // Every item in the group gets the same array instance, so each data item in a
                    // group ends up with the full merged list, including those processed earlier.
                    foreach (var fun in lstInfo)
                    {
                        fun.DataItem.ModuleCodes = strModuleCodes;
                    }
                }
                else
                {

                    // The first item with a given full code starts its group with only its own
                    // module code; later duplicates widen it.
                    List<FunctionInfo> lstInfo = new List<FunctionInfo>();
                    lstInfo.Add(info);
                    info.DataItem.ModuleCodes = new[] { info.ModuleCode };
                    dict.Add(info.DataItem.FullCode, lstInfo);
                }
            }
        }

        /// <summary>
        /// 获取权限项注册脚本，如果存在权限项已经存在，不会更改脚本、根据数据项F_FULLCODE字段决定是否执行更新操作。
        /// 删除动态生成的权限项中ID位于minID和MaxID的数据，包括操作规则、操作规则detail、数据项、功能项、功能组
        /// 此脚本仅支持SEQUENCE表和权限表在同一数据库中,如果不在同一数据库中,请自行修改脚本。此脚本不支持事务, 如有需要,请自行开启事务
        /// </summary>
        /// <param name="infos"></param>
        /// <param name="minID"></param>
        /// <param name="MaxID"></param>
        /// <returns></returns>
        public static StringBuilder GetRegFunctionScript(FunctionInfo[] infos, int minID, int MaxID)
        {
            // The range allows at most MaxID - minID items, e.g. minID 1000 and MaxID 1010 accept
            // 10 items and throw on 11, before any text is built.
            if (infos.Length > MaxID - minID)
            {
                throw new AuthOptException("000007$OVER_COUNT_GENERATE_AUTHITEM_SCRIPT");
            }
             
            StringBuilder sql = new StringBuilder();
            #region 变量声明生成
            // {1} is minID and {2} is MaxID. All *_MAX_ID variables start at minID, then every row
            // whose id lies in [minID, MaxID] is deleted from the link, rule-detail, rule,
            // function, group and resource tables, children before parents, so the inserts that
            // follow can reuse those ids.
            string format = @"
/****** 权限导出权限项生成脚本(v113)    Script Date: {0} ******/
/****** 此脚本仅支持SEQUENCE表和权限表在同一数据库中, 如果不在同一数据库中, 请自行修改脚本 ******/
/****** 此脚本不支持事务, 如有需要, 请自行开启事务 ******/
--声明变量,资源、权限项的主键ID 
DECLARE 
    @Row_Count NUMBER(19,0), 
    @GROUP_MAX_ID NUMBER(19,0), 
    @RESOURCE_MAX_ID NUMBER(19,0), 
    @LABEL_ID NUMBER(19,0), 
    @RES_MOD_REL_MAX_ID NUMBER(19,0),
    @FUNCTION_MAX_ID NUMBER(19,0),
--权限项组、资源、功能的新增数量
    @RES_MOD_REL_INSERT_NUM NUMBER(10),
    @GROUP_INSERT_NUM NUMBER(10), 
    @RESOURCE_INSERT_NUM NUMBER(10), 
    @FUNCTION_INSERT_NUM NUMBER(10),
--权限项组、资源、功能的当前Sequence的值
    @GROUP_CURRENT_VALUE NUMBER(19,0), 
    @RESOURCE_CURRENT_VALUE NUMBER(19,0), 
    @RES_MOD_REL_CURRENT_VAL NUMBER(19,0),
    @FUNCTION_CURRENT_VALUE NUMBER(19,0);
SET @RES_MOD_REL_INSERT_NUM = 0;
SET @GROUP_INSERT_NUM = 0;
SET @RESOURCE_INSERT_NUM = 0;
SET @FUNCTION_INSERT_NUM = 0;
SET @GROUP_MAX_ID={1};
SET @RESOURCE_MAX_ID={1};
SET @FUNCTION_MAX_ID={1};
SET @RES_MOD_REL_MAX_ID = {1};
DELETE T_AUTH_RES_MODULE_REL WHERE F_DATARESOURCE_ID>={1} AND F_DATARESOURCE_ID<={2};
--删除掉功能ID或者组ID介于MinID和MaxID之间的所有DETAIL
DELETE T_AUTH_OPT_RULE_DETAIL WHERE F_OPT_RULE_ID in (SELECT F_RULE_ID FROM T_AUTH_OPT_RULE WHERE F_OPT_ID>={1} and F_OPT_ID<={2}) OR F_OPT_RULE_ID in (SELECT F_RULE_ID FROM T_AUTH_OPT_RULE WHERE F_FN_GROUP_ID>={1} and F_FN_GROUP_ID<={2});
--删除掉功能ID或者组ID介于MinID和MaxID之间的所有OPTRULE
DELETE T_AUTH_OPT_RULE WHERE (F_OPT_ID>={1} and F_OPT_ID<={2}) OR (F_FN_GROUP_ID>={1} AND F_FN_GROUP_ID<={2});
--删除功能ID介于MinID和MaxID之间的所有功能
DELETE T_AUTH_FUNCTIONS WHERE F_FUNCTION_ID>={1} AND F_FUNCTION_ID<={2};
--删除功能ID介于MinID和MaxID之间的所有功能组
DELETE T_AUTH_FNGROUP WHERE F_ID>={1} AND F_ID<={2} ;
--删除功能ID介于MinID和MaxID之间的所有数据对象
DELETE T_AUTH_RESOURCE WHERE F_RESOURCE_ID>={1} AND F_RESOURCE_ID<={2};

";
            // {0} takes the current time for the script header only; it has no effect on the data.
            format = string.Format(format, DateTime.Now, minID, MaxID);
            sql.Append(format);
            #endregion

            #region 功能、功能组、资源项创建
            // Items are appended in array order, and each block numbers new rows as minID plus the
            // running insert counter, so the order of infos decides the ids.
            foreach (var info in infos)
            {
                sql.Append(GetFunctionScript(info,minID,MaxID));
            }
            #endregion

            #region 插入Sequence表脚本
            // Runs after all item blocks, so the *_INSERT_NUM counters hold their final totals;
            // each sequence row is moved forward by the number of rows inserted for its table.
            string formatSeq = "/****** Object:  Table [dbo].[VALRELIO_SEQUENCE]    Script Date: {0} ******/ \n";
            formatSeq += @"
--更新SEQUENCE
SELECT @GROUP_CURRENT_VALUE = ISNULL(VALUE, 0) FROM VALRELIO_SEQUENCE WHERE NAME = 'VALRELIO.Auth.Biz.FnGroup.Id';
UPDATE VALRELIO_SEQUENCE SET VALUE = @GROUP_CURRENT_VALUE + @GROUP_INSERT_NUM WHERE NAME = 'VALRELIO.Auth.Biz.FnGroup.Id';
SELECT @RESOURCE_CURRENT_VALUE = ISNULL(VALUE, 0) FROM VALRELIO_SEQUENCE WHERE NAME = 'VALRELIO.Auth.Biz.Resource.ResourceId';
UPDATE VALRELIO_SEQUENCE SET VALUE = @RESOURCE_CURRENT_VALUE + @RESOURCE_INSERT_NUM WHERE NAME = 'VALRELIO.Auth.Biz.Resource.ResourceId';
SELECT @FUNCTION_CURRENT_VALUE = ISNULL(VALUE, 0) FROM VALRELIO_SEQUENCE WHERE NAME = 'VALRELIO.Auth.Biz.Functions.FunctionId';
UPDATE VALRELIO_SEQUENCE SET VALUE = @FUNCTION_CURRENT_VALUE + @FUNCTION_INSERT_NUM WHERE NAME = 'VALRELIO.Auth.Biz.Functions.FunctionId';";

            formatSeq = string.Format(formatSeq, DateTime.Now);
            sql.Append(formatSeq);
            #endregion
            
            return sql;
        }

        /// <summary>
        /// 获取权限项注册脚本
        /// </summary>
        /// <param name="infos"></param>
        /// <returns></returns>
        public static StringBuilder GetRegFunctionScript(FunctionInfo[] infos)
        {
            StringBuilder sql = new StringBuilder();

            #region 遍历对象，生成新增的对象的脚本
            // Besides the id and counter variables, this header declares @UPDATE_INDEXS and
            // @HASUPDATE, which the per-item function blocks use to collect the ids of every
            // function they insert or update.
            string format = @"/****** 权限导出权限项生成脚本(v113)     Script Date:{0} ******/
/****** 此脚本仅支持SEQUENCE表和权限表在同一数据库中, 如果不在同一数据库中, 请自行修改脚本 ******/
/****** 此脚本不支持事务, 如有需要, 请自行开启事务 ******/ 
--声明变量,资源、权限项的主键ID 
DECLARE 
    @Row_Count NUMBER(19,0), 
    @GROUP_MAX_ID NUMBER(19,0), 
    @RESOURCE_MAX_ID NUMBER(19,0),
    @RES_MOD_REL_MAX_ID NUMBER(19,0),
    @LABEL_ID NUMBER(19,0), 
    @FUNCTION_MAX_ID NUMBER(19,0),
--权限项组、资源、功能的新增数量
    @GROUP_INSERT_NUM NUMBER(10), 
    @RESOURCE_INSERT_NUM NUMBER(10), 
    @FUNCTION_INSERT_NUM NUMBER(10),
    @RES_MOD_REL_INSERT_NUM NUMBER(10),
--权限项组、资源、功能的当前Sequence的值
    @GROUP_CURRENT_VALUE NUMBER(19,0),
    @RESOURCE_CURRENT_VALUE NUMBER(19,0),
    @FUNCTION_CURRENT_VALUE NUMBER(19,0),
    @RES_MOD_REL_CURRENT_VAL NUMBER(19,0),
--更新的主键值
    @UPDATE_INDEXS VARCHAR(1024),
    @HASUPDATE NUMBER(10);
SET @GROUP_INSERT_NUM = 0;
SET @RESOURCE_INSERT_NUM = 0;
SET @FUNCTION_INSERT_NUM = 0;
SET @RES_MOD_REL_INSERT_NUM=0;
SET @HASUPDATE=0;
";
            format = string.Format(format, DateTime.Now);
            sql.Append(format);

            // Blocks are appended in array order; a later item with the same codes updates the
            // rows an earlier block created.
            foreach (var info in infos)
            {
                sql.Append(GetFunctionScript(info));
            }

            // With an empty array the script is only the header, and no delete is emitted.
            if (infos.Length > 0)
            {
                // Deletes functions of the module, with their rules and rule details, whose id is
                // not in @UPDATE_INDEXS. For example, the list "5,7," becomes ",5,7,", so function
                // 5 matches ",5," and is kept, while function 50 looks for ",50," and is deleted.
                format = @"
                                           DELETE T_AUTH_OPT_RULE_DETAIL WHERE F_OPT_RULE_ID IN (SELECT F_RULE_ID FROM  T_AUTH_OPT_RULE WHERE F_OPT_ID IN (SELECT F_FUNCTION_ID FROM T_AUTH_FUNCTIONS WHERE  F_MODULE_CODE='{0}' AND CHARINDEX(CONCAT(',',TO_CHAR(F_FUNCTION_ID),','),CONCAT(',',@UPDATE_INDEXS))=0));
                                           DELETE T_AUTH_OPT_RULE WHERE F_OPT_ID IN (SELECT F_FUNCTION_ID FROM T_AUTH_FUNCTIONS WHERE  F_MODULE_CODE='{0}' AND CHARINDEX(CONCAT(',',TO_CHAR(F_FUNCTION_ID),','),CONCAT(',',@UPDATE_INDEXS))=0);
                                           DELETE  T_AUTH_FUNCTIONS WHERE  F_MODULE_CODE='{0}' AND CHARINDEX(CONCAT(',',TO_CHAR(F_FUNCTION_ID),','),CONCAT(',',@UPDATE_INDEXS))=0;";
                // Only the first item's ModuleCode is used, so functions are pruned only from that
                // module.
                format = string.Format(format, SqlText(infos[0].ModuleCode));
                sql.Append(format);
            }
            #endregion

            return sql;
        }

        /// <summary>
        /// 获取生成权限项的脚本
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private static StringBuilder GetFunctionScript(FunctionInfo info)
        {
            StringBuilder sql = new StringBuilder();
            #region 功能组
            // Reset for each item so that an item without FnGroup links its function to a null
            // group rather than to the previous item's group.
            sql.Append("SET @GROUP_MAX_ID=null; \n");
            if (info.FnGroup != null)
            {
                // The group is found by F_CODE equal to the item's module code; an existing group
                // is renamed, otherwise a new row gets MAX(F_ID)+1 and the group insert counter
                // goes up.
                string formatFnGroup = @"--------------------生成权限项组脚本------------------------------
--/****** Object:  Table [dbo].[T_AUTH_FNGROUP]    Script Date:{3} ******/
SELECT @Row_Count = COUNT(*) FROM T_AUTH_FNGROUP WHERE F_CODE = '{0}';
IF (@Row_Count>0) THEN
    SELECT @GROUP_MAX_ID = F_ID FROM T_AUTH_FNGROUP WHERE F_CODE = '{0}';
    UPDATE T_AUTH_FNGROUP SET F_NAME = N'{1}' WHERE F_ID = @GROUP_MAX_ID;
ELSE
    SELECT @GROUP_MAX_ID=ISNULL(MAX(F_ID), 0) FROM T_AUTH_FNGROUP;
    SET @GROUP_MAX_ID = @GROUP_MAX_ID + 1;
    INSERT INTO T_AUTH_FNGROUP(F_ID, F_CODE, F_NAME, F_GROUP_TYPE, F_IS_SELECT_ABLE, F_RESOURCE_ID) VALUES (@GROUP_MAX_ID, N'{0}', N'{1}',{4} ,{5}, '{2}'); 
    SET @GROUP_INSERT_NUM = @GROUP_INSERT_NUM+1;
END;";
                // Placeholders: {0} module code, {1} group name, {2} the group's data item id, {3}
                // time, {4} group type, {5} selectable flag; the last two are written without
                // quotes.
                formatFnGroup = string.Format(
                    formatFnGroup,
                    SqlText(info.ModuleCode),
                    SqlText(info.FnGroup.Name.ToString()),
                    SqlText(info.FnGroup.DataItem.Id),
                    DateTime.Now.ToString(),
                    info.FnGroup.GroupType,
                    info.FnGroup.IsSelectAble
                    );
                sql.Append(formatFnGroup);
            }

            #endregion
 

            #region 数据项
            // The data resource is found by F_FULLCODE; when it exists, only its id is loaded into
            // @RESOURCE_MAX_ID for the function block below.
            string formatResource =
                @"--------------------生成数据项脚本------------------------------
--/****** Object:  Table [dbo].[T_AUTH_RESOURCE]    Script Date:{0} ******/--
SELECT @Row_Count = COUNT(*) FROM T_AUTH_RESOURCE WHERE F_FULLCODE = '{1}';
IF (@Row_Count>0) THEN
    SELECT @RESOURCE_MAX_ID = F_RESOURCE_ID FROM T_AUTH_RESOURCE WHERE F_FULLCODE = '{1}';";
            // The update clause is added only when the full code has no '#'; a resource whose code
            // contains '#' is reused unchanged.
            if (info.DataItem.FullCode.IndexOf("#") < 0)
                formatResource += "UPDATE T_AUTH_RESOURCE SET F_NAME = N'{2}',F_DESCRIPT=N'{3}',F_ADAPTER_TYPE=N'{4}',F_ADAPTER_NAME=N'{5}',F_INSTANCE_SELECTABLE={7},F_COLUMNS_SELECTABLE={8},F_CONDITION_SELECTABLE={9},F_IMAGE_PROPERTY=N'{10}',F_IMAGE_TYPE=N'{11}',F_IMAGE_TARGET=N'{12}'  WHERE F_RESOURCE_ID = @RESOURCE_MAX_ID;";

            // A new resource gets MAX(F_RESOURCE_ID)+1 and a link to the item's own ModuleCode
            // ({6}); the link is added only if that module and resource are not already linked,
            // and only on this insert path.
            formatResource += @"
ELSE
    SELECT @RESOURCE_MAX_ID=ISNULL(MAX(F_RESOURCE_ID), 0) FROM T_AUTH_RESOURCE;
    SET @RESOURCE_MAX_ID = @RESOURCE_MAX_ID + 1;
    INSERT INTO T_AUTH_RESOURCE(F_RESOURCE_ID, F_NAME, F_ADAPTER_TYPE, F_ADAPTER_NAME, F_DESCRIPT, F_IS_BUILDIN, F_FULLCODE,F_INSTANCE_SELECTABLE,F_COLUMNS_SELECTABLE,F_CONDITION_SELECTABLE,F_IMAGE_PROPERTY,F_IMAGE_TYPE,F_IMAGE_TARGET) VALUES (@RESOURCE_MAX_ID, N'{2}', N'{4}', N'{5}' ,N'{3}', 1, '{1}',{7},{8},{9},N'{10}',N'{11}',N'{12}'); 
--生成相关的模块
    SELECT @Row_Count = COUNT(*) FROM T_AUTH_RES_MODULE_REL WHERE F_MODULE_CODE='{6}' AND F_DATARESOURCE_ID = @RESOURCE_MAX_ID;
    IF (@Row_Count<1) THEN
        SELECT @RES_MOD_REL_MAX_ID = ISNULL(MAX(F_ID),0) FROM T_AUTH_RES_MODULE_REL;
        SET @RES_MOD_REL_MAX_ID = @RES_MOD_REL_MAX_ID+1;
        INSERT INTO T_AUTH_RES_MODULE_REL(F_ID,F_MODULE_CODE,F_DATARESOURCE_ID) VALUES(@RES_MOD_REL_MAX_ID,'{6}',@RESOURCE_MAX_ID);
        SET @RES_MOD_REL_INSERT_NUM = @RES_MOD_REL_INSERT_NUM+1;
    END;
    SET @RESOURCE_INSERT_NUM = @RESOURCE_INSERT_NUM+1;
END;";
            // {0} is the time, {1} the full code, {2} the name, {3} SerializeStr (stored as
            // F_DESCRIPT), {4} and {5} the adapter, {6} the module code, {7} to {9} the selectable
            // flags and {10} to {12} the map fields.
            formatResource = string.Format(
                    formatResource,
                    DateTime.Now,
                    SqlText(info.DataItem.FullCode),
                    SqlText(info.DataItem.Name.ToString()),
                    SqlText(info.DataItem.SerializeStr),
                    SqlText(info.DataItem.AdapterType),
                    SqlText(info.DataItem.AdapterName),
                    SqlText(info.ModuleCode),
                    info.DataItem.InstanceSelectAble,
                    info.DataItem.ColumnSelectAble,
                    info.DataItem.ConditonSelectAble,
                    SqlText(info.DataItem.MapPropertyName),
                    SqlText(info.DataItem.MapTypeName),
                    SqlText(info.DataItem.MapSerializeStr)
                );
            sql.Append(formatResource);
            #endregion

            #region 功能
            // The function is matched by F_FULL_CODE. The update path and the insert path both
            // record its id in @UPDATE_INDEXS: the first id sets the list to "7,", and a later id
            // 5 is put in front, giving "5,7,". It uses @RESOURCE_MAX_ID and @GROUP_MAX_ID set by
            // the blocks above, so the group, resource and function order must hold.
            string formatFunctions = @"--------------------生成权限项脚本------------------------------
--/****** Object:  Table [dbo].[T_AUTH_FUNCTIONS]    Script Date: {0} ******/--
SELECT @Row_Count = COUNT(*) FROM T_AUTH_FUNCTIONS WHERE F_FULL_CODE = N'{1}';
IF (@Row_Count>0) THEN
    SELECT @FUNCTION_MAX_ID = F_FUNCTION_ID FROM T_AUTH_FUNCTIONS WHERE F_FULL_CODE = '{1}';
    UPDATE T_AUTH_FUNCTIONS SET F_DISPLAY_NAME = N'{2}', F_FULL_CODE = N'{1}', F_LABEL ={3}, F_RESOURCE_ID =@RESOURCE_MAX_ID,F_FNGROUP_ID=@GROUP_MAX_ID,F_MODULE_CODE ='{4}' WHERE F_FUNCTION_ID = @FUNCTION_MAX_ID;
    IF(@HASUPDATE>0) THEN
        SET @UPDATE_INDEXS=CONCAT(TO_CHAR(@FUNCTION_MAX_ID),',',@UPDATE_INDEXS);
    ELSE
        SET @HASUPDATE=1;
        SET @UPDATE_INDEXS=CONCAT(TO_CHAR(@FUNCTION_MAX_ID),',');
    END;
ELSE
    SELECT @FUNCTION_MAX_ID=ISNULL(MAX(F_FUNCTION_ID), 0) FROM T_AUTH_FUNCTIONS;
    SET @FUNCTION_MAX_ID = @FUNCTION_MAX_ID + 1;
    INSERT INTO T_AUTH_FUNCTIONS(F_FUNCTION_ID, F_DISPLAY_NAME, F_FULL_CODE, F_IS_BUILDIN, F_LABEL, F_RESOURCE_ID, F_MODULE_CODE,F_FNGROUP_ID,F_INSTANCE_SELECTABLE,F_COLUMNS_SELECTABLE,F_CONDITION_SELECTABLE) 
    VALUES (@FUNCTION_MAX_ID, N'{2}', N'{1}', 1, '{3}', @RESOURCE_MAX_ID, '{4}',@GROUP_MAX_ID,{5},{6},{7});
    SET @FUNCTION_INSERT_NUM = @FUNCTION_INSERT_NUM + 1; 
    IF(@HASUPDATE>0) THEN
            SET @UPDATE_INDEXS=CONCAT(TO_CHAR(@FUNCTION_MAX_ID),',',@UPDATE_INDEXS);
        ELSE
            SET @HASUPDATE=1;
            SET @UPDATE_INDEXS=CONCAT(TO_CHAR(@FUNCTION_MAX_ID),',');
    END;
END;";

            formatFunctions = string.Format(
                                formatFunctions,
                                DateTime.Now.ToString(),
                                SqlText(info.FullCode),
                                SqlText(info.DisplayName.ToString()),
                                info.Label.LabelId,
                                SqlText(info.ModuleCode),
                                info.InstanceSelectAble,
                                info.ColumnSelectAble,
                                info.ConditonSelectAble
                                );
            sql.Append(formatFunctions);
            #endregion
            return sql;
        }

        /// <summary>
        /// Ranged form: groups and functions are always inserted, with no lookup by code, at id min
        /// plus the running counter, e.g. with min 1000 the third function inserted gets 1002. Only
        /// the data resource is looked up by full code first.
        /// </summary>
        private static StringBuilder GetFunctionScript(FunctionInfo info,int min,int max)
        {
            StringBuilder sql = new StringBuilder();

            #region 功能组
            sql.Append("SET @GROUP_MAX_ID=null; \n");
            if (info.FnGroup != null)
            {
                // {4} is min here, so the first group gets min, the next min+1, and so on.
                string formatFnGroup = @"--------------------生成权限项组脚本------------------------------
--/****** Object:  Table [dbo].[T_AUTH_FNGROUP]    Script Date:{3} ******/
    SET @GROUP_MAX_ID ={4}+ @GROUP_INSERT_NUM;
    INSERT INTO T_AUTH_FNGROUP(F_ID, F_CODE, F_NAME, F_GROUP_TYPE, F_IS_SELECT_ABLE, F_RESOURCE_ID) VALUES (@GROUP_MAX_ID, N'{0}', N'{1}',{5} ,{6}, '{2}'); 
    SET @GROUP_INSERT_NUM = @GROUP_INSERT_NUM+1;
    ";
                formatFnGroup = string.Format(
                    formatFnGroup,
                    SqlText(info.ModuleCode),
                    SqlText(info.FnGroup.Name.ToString()),
                    SqlText(info.FnGroup.DataItem.Id),
                    DateTime.Now.ToString(),
                    min,
                    info.FnGroup.GroupType,
                    info.FnGroup.IsSelectAble
                    );
                sql.Append(formatFnGroup);
            }

            #endregion


            #region 数据项
            // A resource with the same full code, even one outside the range, is reused; otherwise
            // a new one is inserted at min plus the resource counter ({6}).
            string formatResource =
                @"
--------------------生成数据项脚本------------------------------
--/****** Object:  Table [dbo].[T_AUTH_RESOURCE]    Script Date:{0} ******/--
    SELECT @Row_Count = COUNT(*) FROM T_AUTH_RESOURCE WHERE F_FULLCODE = '{1}';
    IF (@Row_Count>0) THEN
        SELECT @RESOURCE_MAX_ID = F_RESOURCE_ID FROM T_AUTH_RESOURCE WHERE F_FULLCODE = '{1}';
    ELSE
        SET @RESOURCE_MAX_ID ={6}+ @RESOURCE_INSERT_NUM;
        INSERT INTO T_AUTH_RESOURCE(F_RESOURCE_ID, F_NAME, F_ADAPTER_TYPE, F_ADAPTER_NAME, F_DESCRIPT, F_IS_BUILDIN, F_FULLCODE,F_INSTANCE_SELECTABLE,F_COLUMNS_SELECTABLE,F_CONDITION_SELECTABLE,F_IMAGE_PROPERTY,F_IMAGE_TYPE,F_IMAGE_TARGET) VALUES (@RESOURCE_MAX_ID, N'{2}', N'{4}', N'{5}' ,N'{3}', 1,N'{1}',{7},{8},{9},N'{10}',N'{11}',N'{12}'); 
        SET @RESOURCE_INSERT_NUM = @RESOURCE_INSERT_NUM+1;";
            string formatRes = "";
            // Links are written for every code in DataItem.ModuleCodes, which
            // SetAuthDataItemModuleCodes fills. If it is null, or the full code contains '#', the
            // new resource gets no module link here.
            if (info.DataItem.ModuleCodes != null && info.DataItem.FullCode.IndexOf("#") < 0)
            {
                foreach (var moduleCode in info.DataItem.ModuleCodes)
                {
                    // Each link block is formatted at once with its module code and min and then
                    // appended to formatResource, which is formatted again below; link ids are min
                    // plus the link counter.
                    formatRes  = @"
        SELECT @Row_Count = COUNT(*) FROM T_AUTH_RES_MODULE_REL WHERE F_MODULE_CODE='{0}' AND F_DATARESOURCE_ID = @RESOURCE_MAX_ID;
        IF (@Row_Count<1) THEN
            SELECT @RES_MOD_REL_MAX_ID = ISNULL(MAX(F_ID),0) FROM T_AUTH_RES_MODULE_REL;
            SET @RES_MOD_REL_MAX_ID = {1}+ @RES_MOD_REL_INSERT_NUM;
            INSERT INTO T_AUTH_RES_MODULE_REL(F_ID,F_MODULE_CODE,F_DATARESOURCE_ID) VALUES(@RES_MOD_REL_MAX_ID,'{0}',@RESOURCE_MAX_ID);
            SET @RES_MOD_REL_INSERT_NUM = @RES_MOD_REL_INSERT_NUM+1;
        END;";
                    formatRes = string.Format(formatRes, SqlText(moduleCode),min);
                    formatResource += formatRes;
                }
            }
            // Closes the IF, so the link blocks above run only when the resource was newly
            // inserted.
            formatResource += @"
    END;";
            // Here {6} is min rather than the module code, which this template does not use.
            formatResource = string.Format(
                    formatResource,
                    DateTime.Now.ToString(),
                    SqlText(info.DataItem.FullCode),
                    SqlText(info.DataItem.Name.ToString()),
                    SqlText(info.DataItem.SerializeStr),
                    SqlText(info.DataItem.AdapterType),
                    SqlText(info.DataItem.AdapterName),
                    min,
                    info.DataItem.InstanceSelectAble,
                    info.DataItem.ColumnSelectAble,
                    info.DataItem.ConditonSelectAble,
                    SqlText(info.DataItem.MapPropertyName),
                    SqlText(info.DataItem.MapTypeName),
                    SqlText(info.DataItem.MapSerializeStr)
                );
            sql.Append(formatResource);
            #endregion

            #region 功能
            // The function id is min plus the function counter. Its group is @GROUP_MAX_ID, which
            // is null when the item has no FnGroup, and its resource is whatever the resource
            // block set.
            string formatFunctions = @"
--------------------生成权限项脚本------------------------------
--/****** Object:  Table [dbo].[T_AUTH_FUNCTIONS]    Script Date: {0} ******/--
    SET @FUNCTION_MAX_ID = {5}+ @FUNCTION_INSERT_NUM;
    INSERT INTO T_AUTH_FUNCTIONS(F_FUNCTION_ID, F_DISPLAY_NAME, F_FULL_CODE, F_IS_BUILDIN, F_LABEL, F_RESOURCE_ID, F_MODULE_CODE,F_FNGROUP_ID,F_INSTANCE_SELECTABLE,F_COLUMNS_SELECTABLE,F_CONDITION_SELECTABLE) VALUES (@FUNCTION_MAX_ID, N'{2}', N'{1}', 1, '{3}', @RESOURCE_MAX_ID, '{4}',@GROUP_MAX_ID,{6},{7},{8});
    SET @FUNCTION_INSERT_NUM = @FUNCTION_INSERT_NUM + 1; 
";
            
            formatFunctions = string.Format(
                                formatFunctions,
                                DateTime.Now.ToString(),
                                SqlText(info.FullCode),
                                SqlText(info.DisplayName.ToString()),
                                info.Label.LabelId,
                                SqlText(info.ModuleCode),
                                min,
                                info.InstanceSelectAble,
                                info.ColumnSelectAble,
                                info.ConditonSelectAble
                                );
            sql.Append(formatFunctions);
            #endregion
            return sql;
        }
    }
}
