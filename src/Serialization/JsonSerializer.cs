/*
 * Writes objects to JSON and reads JSON back with a JavaScriptSerializer. Each call builds a new
 * serializer and registers the object's own converters when the object implements
 * IJavaScriptConvertAble, so converters never carry over between calls.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace VALRELIO.Auth.Serialization
{
    /// <summary>
    /// 提供自身Json转换器的对象
    /// </summary>
    public interface IJavaScriptConvertAble
    {
        List<JavaScriptConverter> GetJavaScriptConverter();
    }

    /// <summary>
    /// Json序列化，使用对象提供的转换器
    /// </summary>
    public static class JsonSerializer
    {
        public static string ToJsonString(object obj)
        {
            return GetSerializer(obj).Serialize(obj);
        }

        /// <summary>
        /// 以obj提供的转换器将json读为对象
        /// </summary>
        public static T ToObject<T>(T obj, string json)
        {
            // obj only chooses the converters; the result is a new object read from json, not obj
            // filled in. A null obj gives a serializer with no custom converters.
            return GetSerializer(obj).Deserialize<T>(json);
        }

        private static JavaScriptSerializer GetSerializer(object obj)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            IJavaScriptConvertAble convertAble = obj as IJavaScriptConvertAble;
            if (convertAble != null)
                serializer.RegisterConverters(convertAble.GetJavaScriptConverter());
            return serializer;
        }
    }
}
