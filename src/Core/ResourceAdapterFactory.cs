/*
 * Creates an adapter for an entity name. The adapter's only operation turns a variable condition's
 * value into script text by removing the expression marker.
 */
using VALRELIO.Auth.Entity;

namespace VALRELIO.Auth.Core
{
    /// <summary>
    /// 资源适配器工厂
    /// </summary>
    public static class ResourceAdapterFactory
    {
        /// <summary>
        /// Returns a new adapter on each call.
        /// </summary>
        public static EntityResourceAdapter GetEntityAdapter(string entityName)
        {
            return new EntityResourceAdapter(entityName);
        }
    }

    /// <summary>
    /// 实体资源适配器
    /// </summary>
    public class EntityResourceAdapter
    {
        private const string EXPR_MARKER = "expr:";

        internal EntityResourceAdapter(string entityName)
        {
            EntityName = entityName;
        }

        public string EntityName { get; private set; }

        /// <summary>
        /// 变量条件的脚本：去掉表达式标记后的表达式，由调用方嵌入过滤条件
        /// </summary>
        public string GetScriptFunctionFormatString(IOptInfo optInfo, string value)
        {
            // Replace removes the marker anywhere in the value, not only at its start; "expr:a+b"
            // gives "a+b". A null value throws.
            return value.Replace(EXPR_MARKER, "");
        }
    }
}
