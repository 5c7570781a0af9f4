/*
 * Reads DescriptionAttribute text from enum members through reflection and falls back to the
 * member name when a member has none. EnumManager works on arrays or on a whole enum type, and
 * GetAllDescriptions sends each value through EnumExtend<T>.GetDescriptionByEnum. EnumExtend<T>
 * also maps a description back to its value by scanning every member in turn.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace AlbeDor.Core
{
    public class EnumManager
    {
        //通过Array.GetValue(i)获取,枚举第i个值
        //通过GetMember获取该类数组,GetType()获取类型,GetCustomAttributes获取特性集合
        //Description返回自定义的特性
        public static string GetDescription(Array values, int i)
        {
            var value = values.GetValue(i);
            object[] attributes = value.GetType().GetMember(value.ToString())[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            // Zero attributes or more than one gives the member name, so Single below only ever
            // sees exactly one.
            if (attributes == null || attributes.Length != 1)
                return value.ToString();

            DescriptionAttribute da = attributes.Single() as DescriptionAttribute;
            return da.Description;
        }

        public static string[] GetAllDescriptions<T>() where T : Enum
        {
            return Enum.GetValues(typeof(T)).Cast<Enum>().Select(e => EnumExtend<T>.GetDescriptionByEnum(e)).ToArray();
        }
    }

    public static class EnumExtend<T> where T : Enum
    {
        public static T GetEnumValueByDescription(string desc)
        {
            foreach (var value in Enum.GetValues(typeof(T)))
            {
                var v = (T)value;
                if (GetDescriptionByEnum(v) == desc)
                    return v;
            }
            // No match yields default(T), which looks the same as a real member whose value is
            // zero.
            return default(T);
        }

        //获取枚举值Description特性的描述
        public static string GetDescriptionByEnum(Enum enumValue)
        {
            string str = enumValue.ToString();
            // A combined flags value prints as several names joined by commas, so GetField finds
            // nothing and that printed text is returned as is.
            System.Reflection.FieldInfo info = enumValue.GetType().GetField(str);
            if (info == null)
            {
                return str;
            }
            object[] objs = info.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (objs.Length == 0)
            {
                return str;
            }
            var attribute = (DescriptionAttribute)objs[0];
            return attribute.Description;
        }
    }

}
