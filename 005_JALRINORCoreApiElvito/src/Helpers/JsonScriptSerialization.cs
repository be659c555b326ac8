using System.Collections.Generic;
using Newtonsoft.Json;



namespace JALRINOR.Core.Api.Elvito.Helpers
{
    /// <summary>
    /// JSON
    /// </summary>
    public class JsonScriptSerialization
    {
        /// <summary>
        /// JSON序列化
        /// </summary>
        public static string Serialize(object entity) {
            // Uses Json.NET default settings, so nulls are written and no case change is applied.
            return JsonConvert.SerializeObject(entity);
        }


        /// <summary>
        /// JSON反序列化
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static T DeserializeString<T>(string json) {
            return JsonConvert.DeserializeObject<T>(json);
        }
        /// <summary>
        /// JSON反序列化 返回类型:List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static List<T> DeserializeForList<T>(string json) {
            return JsonConvert.DeserializeObject<List<T>>(json);
        }
        /// <summary>
        /// JSON反序列化 返回类型:Dictionary
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static Dictionary<string,object> DeserializeObject(string json)
        {
            // Nested objects come back as Json.NET token objects, not dictionaries.
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// 根据Key获取Data中的Value
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static object GetValueByKey(Dictionary<string,object> entity,string key) {
            object value = null;
            // Missing keys yield null, the same as a key whose value is null.
            entity.TryGetValue(key,out value);
            return value;
        }
        /// <summary>
        /// 根据Key获取Data中的Value
        /// </summary>
        /// <returns></returns>
        public static object GetValueByKey(string json,string key) {
            object value = null;
            // Invalid JSON throws here; the JSON literal null deserializes to null and then fails
            // on TryGetValue.
            Dictionary<string, object> entity = DeserializeObject(json);
            entity.TryGetValue(key,out value);
            return value;
        }

        /// <summary>
        /// 根据Key删除Data中的指定值
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static Dictionary<string, object> DeleteKey(Dictionary<string, object> entity, string key) {
            // Mutates and returns the same dictionary the caller passed in.
            entity.Remove(key);
            return entity;
        }
        /// <summary>
        /// 根据Key删除Json中的指定值
        /// </summary>
        /// <returns></returns>
        public static string DeleteKey(string json, string key)
        {
            // Only top-level keys are removed; numbers and nested values are re-serialized from
            // Json.NET's parsed form.
            Dictionary<string, object> entity = DeserializeObject(json);
            entity.Remove(key);
            return Serialize(entity);
        }
    }
}
