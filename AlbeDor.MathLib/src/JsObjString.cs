using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// String-keyed JsObj, the common case of a JavaScript object.
    /// </summary>
    public class JsObj<K> : JsObj<string, K>
    {
        /// <summary>
        /// Shallow copy: the new object shares the same value references.
        /// </summary>
        public new JsObj<K> clone()
        {
            var newJsObj = new JsObj<K>();
            foreach (KeyValuePair<string, K> kvp in this)
            {
                newJsObj.Add(kvp.Key, kvp.Value);
            }
            return newJsObj;
        }

        public bool tryGet(string key, out K value)
        {
            return TryGetValue(key, out value);
        }
    }

    /// <summary>
    /// Reading an object's public fields and properties by name, as JavaScript reads an object's keys.
    /// </summary>
    public static class ObjectFieldExt
    {
        /// <summary>
        /// Names of the public instance fields, then of the readable public instance properties
        /// without index parameters.
        /// </summary>
        public static string[] GetFields(this object obj)
        {
            var type = obj.GetType();
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name);
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => p.Name);
            return fields.Concat(props).Distinct().ToArray();
        }

        /// <summary>
        /// Value of the public instance field or property of that name; null when there is none.
        /// </summary>
        public static object GetField(this object obj, string name)
        {
            var type = obj.GetType();
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field != null) return field.GetValue(obj);
            var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (prop != null && prop.CanRead && prop.GetIndexParameters().Length == 0) return prop.GetValue(obj);
            return null;
        }
    }
}
