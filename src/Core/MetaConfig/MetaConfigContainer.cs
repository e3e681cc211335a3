using VALRELIO.Auth.ViewFormatter;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;

namespace VALRELIO.Auth.Core.MetaConfig
{
    /// <summary>
    /// 实体元数据配置
    /// </summary>
    public static class MetaConfigContainer
    {
        /// <summary>
        /// 获取实体属性信息，参照属性给出参照的实体
        /// </summary>
        public static VALRELIOEntityPropertyInfo GetEntityPropertyInfo(string config, string typeName, string propertyName)
        {
            IPropertyInfo property = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(typeName).FindProperty(propertyName);
            if (property.ReferenceEntityName != null)
            {
                return new VALRELIOEntityPropertyInfo { PropertyInfoType = VALRELIOEntityPropertyInfoType.SingleAssoDataCollection, PropertyInfoFullName = property.ReferenceEntityName };
            }
            return new VALRELIOEntityPropertyInfo { PropertyInfoType = VALRELIOEntityPropertyInfoType.Property, PropertyInfos = property };
        }
    }
}
