/*
 * Data-contract classes for a function item, its data resource, its function group and its label.
 * Every property except the computed entity type name is a data member, so all of them take part
 * in data-contract serialization. AuthCache fills these objects from T_AUTH_FUNCTIONS joined with
 * T_AUTH_RESOURCE and T_AUTH_FNGROUP, turning NULL columns into empty strings or false.
 */
using System.Runtime.Serialization;

namespace VALRELIO.Auth.Entity
{
    /// <summary>
    /// 权限项（功能）
    /// </summary>
    [DataContract]
    public class FunctionInfo
    {
        /// <summary>
        /// 功能ID
        /// </summary>
        [DataMember]
        public string FunctionID { get; set; }
        /// <summary>
        /// 功能全编码
        /// </summary>
        [DataMember]
        public string FullCode { get; set; }
        /// <summary>
        /// 模块编码
        /// </summary>
        [DataMember]
        public string ModuleCode { get; set; }
        /// <summary>
        /// Filled from F_DISPLAY_NAME; AuthCache gives "" when the column is NULL.
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }
        /// <summary>
        /// 标签
        /// </summary>
        [DataMember]
        public AuthLabel Label { get; set; }
        /// <summary>
        /// 数据项
        /// </summary>
        [DataMember]
        public ResourceInfo DataItem { get; set; }
        /// <summary>
        /// 功能组
        /// </summary>
        [DataMember]
        public FnGroupInfo FnGroup { get; set; }
        /// <summary>
        /// These three flags come from the function row. The resource has its own flags under the
        /// same names, which AuthCache reads from separate columns.
        /// </summary>
        [DataMember]
        public bool InstanceSelectAble { get; set; }
        [DataMember]
        public bool ColumnSelectAble { get; set; }
        [DataMember]
        public bool ConditonSelectAble { get; set; }
    }

    /// <summary>
    /// 数据项（T_AUTH_RESOURCE）
    /// </summary>
    [DataContract]
    public class ResourceInfo
    {
        /// <summary>
        /// AuthCache takes this from the function row's F_RESOURCE_ID. It is therefore set even
        /// when no resource row joins, and the other fields are then empty.
        /// </summary>
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string FullCode { get; set; }
        [DataMember]
        public string ModuleCode { get; set; }
        /// <summary>
        /// 数据项所属的全部模块编码
        /// </summary>
        [DataMember]
        public string[] ModuleCodes { get; set; }
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// Filled from the resource's F_DESCRIPT column.
        /// </summary>
        [DataMember]
        public string SerializeStr { get; set; }
        [DataMember]
        public string AdapterType { get; set; }
        [DataMember]
        public string AdapterName { get; set; }
        /// <summary>
        /// This and the next two properties come from the resource's F_IMAGE_PROPERTY, F_IMAGE_TYPE
        /// and F_IMAGE_TARGET columns.
        /// </summary>
        [DataMember]
        public string MapPropertyName { get; set; }
        [DataMember]
        public string MapTypeName { get; set; }
        [DataMember]
        public string MapSerializeStr { get; set; }
        [DataMember]
        public bool InstanceSelectAble { get; set; }
        [DataMember]
        public bool ColumnSelectAble { get; set; }
        [DataMember]
        public bool ConditonSelectAble { get; set; }
        /// <summary>
        /// 数据项对应的实体类型全名，即数据项的全编码
        /// </summary>
        public string VALRELIOEntityTypeName
        {
            // Read-only alias of FullCode and not a data member, so data-contract serialization
            // leaves it out.
            get { return FullCode; }
        }
    }

    /// <summary>
    /// 功能组（T_AUTH_FNGROUP）
    /// </summary>
    [DataContract]
    public class FnGroupInfo
    {
        /// <summary>
        /// Taken from the function row's F_FNGROUP_ID, so it is set even when no group row joins.
        /// </summary>
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// AuthCache sets only its Id, from the group's F_RESOURCE_ID.
        /// </summary>
        [DataMember]
        public ResourceInfo DataItem { get; set; }
        /// <summary>
        /// 0 when F_GROUP_TYPE is NULL, which includes the case where no group row joins.
        /// </summary>
        [DataMember]
        public int GroupType { get; set; }
        [DataMember]
        public bool IsSelectAble { get; set; }
    }

    /// <summary>
    /// 权限标签
    /// </summary>
    [DataContract]
    public class AuthLabel
    {
        /// <summary>
        /// Converted from F_LABEL with no default for NULL.
        /// </summary>
        [DataMember]
        public int LabelId { get; set; }
    }
}
