/*
 * Resolves an enum value to its declared field by reflection, then reads the field's Description
 * or converts the value to int; both paths go through GetDeclaredField, so undeclared values throw
 * first.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace SoldaTor.CAD.Kit.Utils
{
	/// <summary>
	/// CAD 内部共用的枚举取值辅助方法。
	/// </summary>
	internal static class EnumValueUtils
	{
		internal static FieldInfo GetDeclaredField(Enum value)
		{
			if (value == null)
			{
				throw new ArgumentNullException(nameof(value));
			}

			Type type = value.GetType();
			string name = Enum.GetName(type, value);
			// Enum.GetName returns null for a value with no declared member, such as a cast number
			// or a combined flag value.
			if (name == null)
			{
				throw new ArgumentException($"枚举 {type.Name} 未声明值 '{value}'。", nameof(value));
			}

			return type.GetField(name);
		}

		internal static string GetDescription(Enum value)
		{
			return GetDescription(GetDeclaredField(value));
		}

		internal static string GetDescription(FieldInfo field)
		{
			return field.GetCustomAttribute<DescriptionAttribute>()?.Description ?? field.Name;
		}

		internal static int ToPromptInt32(this Enum value)
		{
			GetDeclaredField(value);

			try
			{
				return Convert.ToInt32(value, CultureInfo.InvariantCulture);
			}
			catch (OverflowException)
			{
				// Reached for enums with a wider underlying type whose value lies outside the int
				// range.
				throw new ArgumentOutOfRangeException(
					nameof(value),
					value,
					$"枚举 {value.GetType().Name} 的值超出 CAD 整数输入范围 ({int.MinValue}～{int.MaxValue})。");
			}
		}
	}
}
