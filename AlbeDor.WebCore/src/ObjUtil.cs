/*
 * Reflection helpers that look up, read, write and invoke public members by name, plus converters
 * that flatten an object's public properties and fields into a dictionary, a NameValueString or
 * JSON text. ToNameValueString and ToDictionary both build on GetProperties and GetFields, taking
 * properties first and then fields.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Reflection;
using Formatting = Newtonsoft.Json.Formatting;

namespace AlbeDor.WebCore
{
    public static class ObjUtil
    {

        /// <summary>
        /// 判断对象是否存在指定方法
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="methodName"></param>
        /// <returns></returns>
        public static bool HasMethod(object obj, string methodName)
        {
            // Type.GetMethod by name alone throws AmbiguousMatchException when the type has
            // overloads with that name.
            return obj.GetType().GetMethod(methodName) != null;
        }

        /// <summary>
        /// 执行对象指定方法
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="methodName"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static object InvokeMethod(object obj, string methodName, params object[] args)
        {
            // Only public instance methods are searched, and the method must exist, because the
            // result of the lookup is invoked directly.
            return obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public)
                .Invoke(obj, args);
        }

        /// <summary>
        /// 判断对象是否存在指定属性
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public static bool HasProperty(object obj, string propName)
        {
            return obj.GetType().GetProperty(propName) != null;
        }

        /// <summary>
        /// 获取对象指定的属性值
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public static object GetProperty(object obj, string propName)
        {
            PropertyInfo propInfo = obj.GetType().GetProperty(propName);
            // A missing property and a property whose value is null both give null, so callers
            // cannot tell them apart.
            if (propInfo == null) return null;
            return propInfo.GetValue(obj);
        }

        /// <summary>
        /// 设置对象指定的属性值
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="propName"></param>
        /// <param name="propValue"></param>
        public static void SetProperty(object obj, string propName, object propValue)
        {
            // The property must exist and be writable, and the value must match its type, or
            // reflection throws.
            obj.GetType().GetProperty(propName).SetValue(obj, propValue);
        }

        /// <summary>
        /// 获取对象的所有属性
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetProperties(object obj)
        {
            if (obj == null) return null;
            // GetProperties() returns public instance and static properties, so static values are
            // included too.
            PropertyInfo[] properties = obj.GetType().GetProperties();
            Dictionary<String,object> result = new Dictionary<string, object>();
            //遍历每个属性，获取属性值
            foreach (PropertyInfo prop in properties)
            {
                result.Add(prop.Name, prop.GetValue(obj, null));
            }
            return result; 
        }

        /// <summary>
        /// 获取对象的所有字段
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetFields(object obj)
        {
            if (obj == null) return null;
            // Only public fields are listed, instance and static, so auto-property values appear
            // once, through GetProperties.
            FieldInfo[] fields = obj.GetType().GetFields();
            Dictionary<String, object> result = new Dictionary<string, object>();
            //遍历每个字段，获取字段值
            foreach (FieldInfo field in fields)
            {
                result.Add(field.Name, field.GetValue(obj));
            }
            return result;
        }

        public static string ToJsonString(object obj, bool isFormat = false)
        {
            return JsonConvert.SerializeObject(obj, isFormat?Formatting.Indented:Formatting.None);
        }

        /// <summary>
        /// 将对象变成属性和值的字符串，用；分开，:连接
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static NameValueString ToNameValueString(object obj, bool isUrlArgs = false)
        {
            if (obj == null) return null;
            var props = ObjUtil.GetProperties(obj);
            NameValueString result = new NameValueString();
            // With isUrlArgs the result renders as a query string. An object with property Id = 7
            // and public field Name = "x" gives "Id=7&Name=x" from ToString(false), or
            // "Id:7;Name:x" without isUrlArgs.
            if (isUrlArgs) {
                result.SplitChar = "&";
                result.LinkChar = "=";
            }
            
            //遍历每个属性，获取属性值
            foreach (string name in props.Keys) 
            {
                // Values are stored through ToString(), so a null value is kept as a null entry
                // and a nested object becomes its ToString text.
                result.Add(name?.ToString(), props[name]?.ToString());
            }

            var fields = ObjUtil.GetFields(obj);
            //遍历每个字段，获取字段值
            foreach (string name in fields.Keys)
            {
                // Fields are added after properties; a field with the same name as a property
                // becomes a second value under that name.
                result.Add(name?.ToString(), fields[name]?.ToString());
            }

            return result;
        }

        public static Dictionary<string, object> ToDictionary(object obj)
        {
            if (obj == null) return null;
            var props = GetProperties(obj);
            Dictionary<string, object> result = new Dictionary<string, object>();

            foreach (string name in props.Keys)
            {
                // Values are kept as objects here, unlike in ToNameValueString.
                result.Add(name?.ToString(), props[name]);
            }

            var fields = GetFields(obj);
            //遍历每个字段，获取字段值
            foreach (string name in fields.Keys)
            {
                // Dictionary.Add throws ArgumentException if a field shares a name with a property
                // already added.
                result.Add(name?.ToString(), fields[name]);
            }

            return result;
        }


    }
}
