/*
 * Resolves a property of a named type through the metadata engine and tells whether it is a plain
 * property or a reference to another entity. A name the engine does not know is taken as a
 * constant type and gets a property with the requested name and no reference.
 */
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
            IPersistentEntityInfo entity = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(typeName);
            //恒量条件的类型(Number、DateTime、String)不是实体，按同名的普通属性给出
            IPropertyInfo property = entity == null ? new ConstantPropertyInfo { Name = propertyName } : entity.FindProperty(propertyName);
            if (property.ReferenceEntityName != null)
            {
                // A reference returns only the referred entity's name, with PropertyInfos left
                // null.
                return new VALRELIOEntityPropertyInfo { PropertyInfoType = VALRELIOEntityPropertyInfoType.SingleAssoDataCollection, PropertyInfoFullName = property.ReferenceEntityName };
            }
            // A plain property returns the property itself, with PropertyInfoFullName left null.
            return new VALRELIOEntityPropertyInfo { PropertyInfoType = VALRELIOEntityPropertyInfoType.Property, PropertyInfos = property };
        }

        /// <summary>
        /// Property of a constant type: it carries the requested name and never refers to an
        /// entity, so such lookups always return the Property kind.
        /// </summary>
        private class ConstantPropertyInfo : IPropertyInfo
        {
            public string Name { get; set; }
            public string ReferenceEntityName { get { return null; } }
        }
    }
}
