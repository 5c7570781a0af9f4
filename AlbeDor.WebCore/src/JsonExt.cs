/*
 * Adds Newtonsoft.Json helpers for reading and writing typed values on JObject and JArray, plus
 * first-letter case conversion of names. The JObject readers for bool, int, double, float,
 * DateTime, array and object return a default or null when a property is missing or holds JSON
 * null. Get and String, and all JArray readers, leave those cases to the library's own
 * conversions. SetObject copies matching JSON properties onto an existing object by reflection.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace AlbeDor.WebCore
{
    public static class JsonExt
    {
        /// <summary>
        /// Lowercases only the first character, so "FileName" becomes "fileName". An empty string
        /// throws because name[0] does not exist.
        /// </summary>
        public static string ToCamelName(string name)
        {
            return name[0].ToString().ToLower() + name.Substring(1);
        }
        /// <summary>
        /// Uppercases only the first character, so "fileName" becomes "FileName".
        /// </summary>
        public static string FromCamelName(string name)
        {
            return name[0].ToString().ToUpper() + name.Substring(1);
        }
        /// <summary>
        /// Returns true whenever the property exists. A property holding JSON null still counts,
        /// because GetValue returns a Null-typed JValue rather than null.
        /// </summary>
        public static bool Has(this JObject jobj, string propertyName)
        {
            return jobj.GetValue(propertyName) != null;
        }
        /// <summary>
        /// Serializes value with the default serializer and replaces the property, or adds it if
        /// absent.
        /// </summary>
        public static void Set(this JObject jobj, string propertyName, object value)
        {
            var newToken = JToken.FromObject(value);
            jobj[propertyName] = newToken;
        }
        /// <summary>
        /// Has no missing-property handling: GetValue returns null for an absent name, and calling
        /// ToObject on it throws NullReferenceException.
        /// </summary>
        public static T Get<T>(this JObject jobj, string propertyName)
        {
            return jobj.GetValue(propertyName).ToObject<T>();
        }
        /// <summary>
        /// Uses the explicit string conversion, so a missing property or JSON null yields null.
        /// </summary>
        public static string String(this JObject jobj, string propertyName)
        {
            return (string)jobj.GetValue(propertyName);
        }
        /// <summary>
        /// A missing property or JSON null returns defaultValue. Any other token goes through the
        /// explicit bool conversion, which throws for tokens it cannot convert.
        /// </summary>
        public static bool Bool(this JObject jobj, string propertyName, bool defaultValue = false)
        {
            var jToken = jobj.GetValue(propertyName);
            if (jToken == null || jToken.Type == JTokenType.Null)
            {
                return defaultValue;
            }
            return (bool)jToken;
        }
        /// <summary>
        /// Same fallback as Bool; for example, {"n":null} read with defaultValue 5 returns 5.
        /// </summary>
        public static int Int(this JObject jobj, string propertyName, int defaultValue = 0)
        {
            var jToken = jobj.GetValue(propertyName);
            if ((jToken == null) || (jToken.Type == JTokenType.Null))
            {
                return defaultValue;
            }
            else
            {
                return (int)jToken;
            }
        }

        public static double Double(this JObject jobj, string propertyName, double defaultValue = 0)
        {
            var jToken = jobj.GetValue(propertyName);
            if (jToken == null || jToken.Type == JTokenType.Null)
            {
                return defaultValue;
            }
            return (double)jToken;
        }
        public static float Float(this JObject jobj, string propertyName, float defaultValue = 0)
        {
            var jToken = jobj.GetValue(propertyName);
            if (jToken == null || jToken.Type == JTokenType.Null)
            {
                return defaultValue;
            }
            return (float)jToken;
        }
        /// <summary>
        /// A missing property or JSON null (the string cast yields null) falls back to
        /// defaultValue. The result is then parsed with DateTime.Parse under the current culture,
        /// so the default gives midnight on 1970-01-01.
        /// </summary>
        public static DateTime DateTime(this JObject jobj, string propertyName, string defaultValue = "1970-01-01")
        {
            var value = (string)jobj.GetValue(propertyName);
            if (value == null)
            {
                value = defaultValue;
            }
            return System.DateTime.Parse(value);
        }

        /// <summary>
        /// Returns null for a missing property or JSON null. Any other token that is not an array
        /// makes the cast throw.
        /// </summary>
        public static JArray Array(this JObject jobj, string propertyName)
        {
            var jToken = jobj.GetValue(propertyName);
            if (jToken == null)
            {
                return null;
            }
            if((jToken.Type == JTokenType.Null))
            {
                return null;
            }
            return (JArray)jToken;
        }
        public static JObject Object(this JObject jobj, string propertyName)
        {
            var jToken = jobj.GetValue(propertyName);
            if (jToken == null)
            {
                return null;
            }
            if ((jToken.Type == JTokenType.Null))
            {
                return null;
            }
            return (JObject)jToken;
        }
        /// <summary>
        /// Converts every property value to T in property order. Keys come from the object, so Add
        /// meets no duplicates, but a value that cannot become T throws partway through.
        /// </summary>
        public static Dictionary<string, T> ToDict<T>(this JObject jobj)
        {
            var dict = new Dictionary<string, T>();
            foreach (var item in jobj)
            {
                var jToken = item.Value;
                dict.Add(item.Key, jToken.ToObject<T>());
            }
            return dict;
        }
        /// <summary>
        /// Value types and strings are rejected before any property is read. After that, only
        /// public writable properties whose exact, case-sensitive name appears in the JSON are set.
        /// A JSON key fileName therefore does not fill a property FileName, and unmatched
        /// properties keep their values.
        /// </summary>
        public static void SetObject(this JObject jobj, object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            if (obj is ValueType || obj is string)
            {
                throw new ArgumentException("target object's type must be class or struct.", nameof(obj));
            }
            foreach (var p in obj.GetType().GetProperties())
            {
                var jToken = jobj.GetValue(p.Name);
                if (jToken == null || !p.CanWrite)
                {
                    continue;
                }
                var value = jToken.ToObject(p.PropertyType);
                p.SetValue(obj, value);
            }
        }
        /// <summary>
        /// The JArray counterparts read by position and add no null or bounds handling, so an
        /// out-of-range index throws from the JArray indexer.
        /// </summary>
        public static void Set(this JArray jarr, int index, object value)
        {
            var newToken = JToken.FromObject(value);
            jarr[index] = newToken;
        }
        public static T Get<T>(this JArray jarr, int index)
        {
            return jarr[index].ToObject<T>();
        }
        public static string String(this JArray jarr, int index)
        {
            return (string)jarr[index];
        }
        public static bool Bool(this JArray jarr, int index)
        {
            return (bool)jarr[index];
        }
        public static int Int(this JArray jarr, int index)
        {
            return (int)jarr[index];
        }
        /// <summary>
        /// Explicit double conversion of the element at index.
        /// </summary>
        public static double Dobule(this JArray jarr, int index)
        {
            return (double)jarr[index];
        }
        public static float Float(this JArray jarr, int index)
        {
            return (float)jarr[index];
        }
        public static DateTime DateTime(this JArray jarr, int index)
        {
            return System.DateTime.Parse((string)jarr[index]);
        }
        public static JArray Array(this JArray jarr, int index)
        {
            return (JArray)jarr[index];
        }
        public static JObject Object(this JArray jarr, int index)
        {
            return (JObject)jarr[index];
        }

        /// <summary>
        /// Converts each element to T, keeping array order.
        /// </summary>
        public static List<T> ToList<T>(this JArray arr)
        {
            var list = new List<T>();
            foreach (var item in arr)
            {
                list.Add(item.ToObject<T>());
            }
            return list;
        }
        /// <summary>
        /// Appends each item in enumeration order through JArray.Add.
        /// </summary>
        public static void AddRange(this JArray arr, System.Collections.IEnumerable items)
        {
            foreach (var item in items)
            {
                arr.Add(item);
            }
        }

    }
}
