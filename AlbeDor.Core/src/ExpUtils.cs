/*
 * Small reflection helpers. If returns one of two boxed values depending on a flag.
 * GetEnumByDescription maps a DescriptionAttribute text back to the enum member that carries it.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace AlbeDor.Core
{
    public static class ExpUtils
    {
        public static object If(bool condition, object trueValue, object falseValue)
        {
            return condition ? trueValue : falseValue;
        }

        public static T GetEnumByDescription<T>(this string description) where T : Enum
        {
            // GetFields returns the enum's public fields, including the value__ instance field;
            // that field has no description, so it is skipped. The first matching member wins.
            foreach (FieldInfo enumItem in typeof(T).GetFields())
            {
                object[] desArr = enumItem.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (desArr.Length > 0)
                {
                    if ((desArr[0] as DescriptionAttribute).Description == description)
                    {
                        return (T)enumItem.GetValue(null);
                    }
                }
            }
            // No member's description equals the text under exact, case-sensitive string
            // comparison, so the enum's zero value is returned.
            return default(T);
        }


    }
}
