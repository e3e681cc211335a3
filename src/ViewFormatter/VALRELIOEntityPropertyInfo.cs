using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Auth.ViewFormatter
{
    /// <summary>
    /// 实体属性的类型
    /// </summary>
    public enum VALRELIOEntityPropertyInfoType
    {
        /// <summary>
        /// 普通属性
        /// </summary>
        Property,
        /// <summary>
        /// 参照另一实体的属性
        /// </summary>
        SingleAssoDataCollection
    }

    /// <summary>
    /// 实体属性信息
    /// </summary>
    public class VALRELIOEntityPropertyInfo
    {
        public VALRELIOEntityPropertyInfoType PropertyInfoType { get; internal set; }
        /// <summary>
        /// 参照的实体全名
        /// </summary>
        public string PropertyInfoFullName { get; internal set; }
        public IPropertyInfo PropertyInfos { get; internal set; }
    }
}
