// Stand-in for the platform's metadata engine (VALRELIO.Runtime.Metadata) and query service
// (VALRELIO.Runtime.Biz, VALRELIO.Runtime.DataObject). The application defines its entities in one
// XML file named by the appSettings key "VALRELIO.Metadata":
//   <entities dataSource="valrelio_org">
//     <entity name="..." table="..." key="Id" base="VALRELIO.Runtime.Metadata.BaseTree">
//       <property name="..." entity="referred entity"><extend key="..." value="..." /></property>
//     </entity>
//   </entities>
// An entity's rows are read from its table, whose columns carry the property names.
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataService;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;

namespace VALRELIO.Runtime.Metadata
{
    public class VALRELIOMetadataException : VALRELIOException
    {
        public VALRELIOMetadataException(string code, params object[] parameters) : base(code, parameters)
        {
        }

        protected override string ErrorCodePrefix
        {
            get { return "Metadata"; }
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Model
{
    public interface IPropertyInfo
    {
        string Name { get; }
        /// <summary>
        /// The entity that the property refers to, or null.
        /// </summary>
        string ReferenceEntityName { get; }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Entity
{
    public class EntityKeyInfo
    {
        public string PropertyName { get; internal set; }
    }

    public interface IPersistentEntityInfo
    {
        EntityKeyInfo EntityKey { get; }
        bool IsAssignableFrom(IPersistentEntityInfo entity);
        IPropertyInfo FindByExtendMap(string key, string value);
        IPropertyInfo FindProperty(string name);
    }
}

namespace VALRELIO.Runtime.Metadata.Engine
{
    public static class MetadataEngineFactory
    {
        private static MetadataEngine engine;

        public static MetadataEngine Engine
        {
            get { return engine ?? (engine = new MetadataEngine(ConfigurationManager.AppSettings["VALRELIO.Metadata"])); }
        }
    }

    public class MetadataEngine
    {
        internal const string BaseTreeName = "VALRELIO.Runtime.Metadata.BaseTree";
        private readonly Dictionary<string, EntityInfo> entities = new Dictionary<string, EntityInfo>();

        internal MetadataEngine(string file)
        {
            EntityInfo baseTree = new EntityInfo { Name = BaseTreeName };
            baseTree.Properties.Add(new PropertyInfo { Name = "FullCode" });
            entities.Add(BaseTreeName, baseTree);
            if (string.IsNullOrEmpty(file))
                return;
            XmlDocument dom = new XmlDocument();
            dom.Load(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, file));
            string dataSource = dom.DocumentElement.GetAttribute("dataSource");
            foreach (XmlElement node in dom.SelectNodes("entities/entity"))
            {
                EntityInfo entity = new EntityInfo { Name = node.GetAttribute("name"), Table = node.GetAttribute("table"), DataSource = dataSource, BaseName = node.GetAttribute("base") };
                entity.EntityKey.PropertyName = node.GetAttribute("key");
                foreach (XmlElement prop in node.SelectNodes("property"))
                {
                    PropertyInfo property = new PropertyInfo { Name = prop.GetAttribute("name"), ReferenceEntityName = prop.HasAttribute("entity") ? prop.GetAttribute("entity") : null };
                    foreach (XmlElement extend in prop.SelectNodes("extend"))
                        property.Extend[extend.GetAttribute("key")] = extend.GetAttribute("value");
                    entity.Properties.Add(property);
                }
                entities.Add(entity.Name, entity);
            }
            foreach (EntityInfo entity in entities.Values)
                entity.Base = string.IsNullOrEmpty(entity.BaseName) ? null : entities[entity.BaseName];
        }

        public T GetObject<T>(string name) where T : class
        {
            EntityInfo entity;
            return entities.TryGetValue(name, out entity) ? entity as T : null;
        }
    }

    internal class PropertyInfo : IPropertyInfo
    {
        internal readonly Dictionary<string, string> Extend = new Dictionary<string, string>();
        public string Name { get; internal set; }
        public string ReferenceEntityName { get; internal set; }
    }

    internal class EntityInfo : IPersistentEntityInfo
    {
        internal readonly List<PropertyInfo> Properties = new List<PropertyInfo>();
        internal string Name, Table, DataSource, BaseName;
        internal EntityInfo Base;

        public EntityInfo()
        {
            EntityKey = new EntityKeyInfo();
        }

        public EntityKeyInfo EntityKey { get; private set; }

        public bool IsAssignableFrom(IPersistentEntityInfo entity)
        {
            for (EntityInfo e = entity as EntityInfo; e != null; e = e.Base)
                if (e == this) return true;
            return false;
        }

        private IEnumerable<PropertyInfo> AllProperties
        {
            get { return Base == null ? Properties : Properties.Concat(Base.AllProperties); }
        }

        public IPropertyInfo FindByExtendMap(string key, string value)
        {
            return AllProperties.FirstOrDefault(p => p.Extend.ContainsKey(key) && p.Extend[key] == value);
        }

        public IPropertyInfo FindProperty(string name)
        {
            return AllProperties.FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// Rows of the entity's table whose filter column holds one of the values.
        /// </summary>
        internal IList Select(Filter filter)
        {
            string[] names = filter.Values.Select((v, i) => "@p" + i).ToArray();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            for (int i = 0; i < names.Length; i++)
                parameters.Add(names[i], filter.Values[i]);
            ArrayList list = new ArrayList();
            GSqlDataAccess dataAccess = GSqlDataAccessFactory.GetDataAccess(DataSource);
            dataAccess.OpenDatabase();
            try
            {
                using (IDataReader reader = dataAccess.SelectReader("SELECT * FROM " + Table + " WHERE " + filter.Property + " IN (" + string.Join(",", names) + ")", parameters))
                {
                    while (reader.Read())
                    {
                        EntityRow row = new EntityRow();
                        for (int i = 0; i < reader.FieldCount; i++)
                            row.Values[reader.GetName(i)] = reader.IsDBNull(i) ? null : System.Convert.ToString(reader.GetValue(i));
                        list.Add(row);
                    }
                }
            }
            finally
            {
                dataAccess.CloseDatabase();
            }
            return list;
        }
    }

    internal class EntityRow : IEntity
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public string GetString(string property)
        {
            return Values[property];
        }
    }
}

namespace VALRELIO.Runtime.DataObject.Entity
{
    public interface IEntity
    {
        string GetString(string property);
    }
}

namespace VALRELIO.Runtime.Biz.Query
{
    public class Filter
    {
        public string Property { get; private set; }
        public long[] Values { get; private set; }

        public static Filter In(string property, long[] values)
        {
            return new Filter { Property = property, Values = values };
        }
    }

    public class Criteria
    {
        public Filter Filter { get; private set; }

        public Criteria SetFilter(Filter filter)
        {
            Filter = filter;
            return this;
        }
    }

    public interface IQueryService
    {
        IList GetEntityList(Criteria criteria);
    }
}

namespace VALRELIO.Runtime.Biz.Service
{
    using VALRELIO.Runtime.Metadata.Engine;

    public static class ServiceFactory
    {
        public static object GetService(string entityName)
        {
            return new QueryService(MetadataEngineFactory.Engine.GetObject<EntityInfo>(entityName));
        }

        private class QueryService : IQueryService
        {
            private readonly EntityInfo entity;

            internal QueryService(EntityInfo entity)
            {
                this.entity = entity;
            }

            public IList GetEntityList(Criteria criteria)
            {
                return entity.Select(criteria.Filter);
            }
        }
    }
}
