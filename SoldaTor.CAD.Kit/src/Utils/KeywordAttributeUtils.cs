/*
 * Builds AutoCAD keyword prompt text from enum members and their KeywordAttribute, using a default
 * attribute made from the field name when a member has none. Each option renders as Name(Key),
 * where the key falls back to the member's int value, and a leading message has any trailing colon
 * removed before the bracketed list is appended.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SoldaTor.CAD.Common.Attributes;

namespace SoldaTor.CAD.Kit.Utils
{
	public static class KeywordAttributeUtils
	{
		public static KeywordAttribute GetTitleAttribute<TEnum>(string value) where TEnum : Enum
		{
			// Enum.Parse also accepts numeric text; for "2" naming a declared value, GetField
			// finds no field, so the attribute comes from the parsed value instead.
			TEnum enumValue = (TEnum)Enum.Parse(typeof(TEnum), value);
			FieldInfo fieldInfo = typeof(TEnum).GetField(value.Trim());
			if (fieldInfo != null)
			{
				return GetKeywordAttribute(fieldInfo);
			}

			return GetTitleAttribute<TEnum>(enumValue);
		}

		public static KeywordAttribute GetTitleAttribute<TEnum>(this TEnum e) where TEnum : Enum
		{
			return GetKeywordAttribute(EnumValueUtils.GetDeclaredField(e));
		}

		public static TAttribute GetEnumAttribute<TEnum, TAttribute>(TEnum e) where TEnum : Enum where TAttribute : Attribute
		{
			return EnumValueUtils.GetDeclaredField(e).GetCustomAttribute<TAttribute>();
		}

		/// <summary>
		/// 将当前枚举转成适用于关键字的字符串
		/// </summary> 
		/// <param name="preMessage">字符串的前缀消息</param>
		/// <returns></returns>
		public static string CombineEnumMessage<TEnum>(string preMessage, TEnum defaultValue, System.Collections.Generic.IReadOnlyList<string> skipOptions = null) where TEnum : Enum
		{
			string displayValueStr = string.Join("/", Enum.GetNames(typeof(TEnum))
				.Select(name =>
				{
					var field = typeof(TEnum).GetField(name);
					// ToPromptInt32 throws for members whose value does not fit in int.
					int nameVal = EnumValueUtils.ToPromptInt32((Enum)field.GetValue(null));
					var attr = GetKeywordAttribute(field);
					string itemKey = string.IsNullOrWhiteSpace(attr.Key)
						? nameVal.ToString(CultureInfo.InvariantCulture)
						: attr.Key;
					// Options are skipped by matching the attribute Name, not the key; skipped
					// entries become null and are filtered out after the Select.
					if (skipOptions != null && skipOptions.Contains(attr.Name))
					{
						return null;
					}
					return attr.Name + "(" + itemKey + ")";
				})
				.Where(p => p != null));
			var titleAttr = GetTitleAttribute<TEnum>(defaultValue);
			int defaultEnumInt = EnumValueUtils.ToPromptInt32((Enum)defaultValue);
			string enumKey = string.IsNullOrWhiteSpace(titleAttr.Key)
				? defaultEnumInt.ToString(CultureInfo.InvariantCulture)
				: titleAttr.Key;
			// Example: members with keywords Line (key L) and Arc (blank key, value 1), default
			// Arc and message "Pick:" give "Pick [Line(L)/Arc(1)]<1>:".
			displayValueStr = "[" + displayValueStr + "]<" + enumKey + ">:";

			preMessage = TrimTrailingPromptColon(preMessage);
			if (!string.IsNullOrEmpty(preMessage))
			{
				displayValueStr = (preMessage ?? string.Empty).TrimEnd(' ', '\t') + " " + displayValueStr;
			}

			return displayValueStr;
		}
		/// <summary>
		/// 将当前枚举转成适用于关键字的字符串
		/// </summary> 
		/// <param name="preMessage">字符串的前缀消息</param>
		/// <returns></returns>
		public static string CombineEnumMessage(string preMessage, Type type)
		{
			string displayValueStr = string.Join("/", Enum.GetNames(type)
				.Select(name =>
				{
					var attr = GetKeywordAttribute(type.GetField(name));
					// This overload shows no default and always uses the int value as the key,
					// ignoring any Key on the attribute.
					int nameVal = EnumValueUtils.ToPromptInt32((Enum)Enum.Parse(type, name));
					return attr.Name + "(" + nameVal.ToString(CultureInfo.InvariantCulture) + ")";
				}));
			displayValueStr = "[" + displayValueStr + "]:";

			preMessage = TrimTrailingPromptColon(preMessage);
			if (!string.IsNullOrEmpty(preMessage))
			{
				displayValueStr = (preMessage ?? string.Empty).TrimEnd(' ', '\t') + " " + displayValueStr;
			}

			return displayValueStr;
		}

		private static KeywordAttribute GetKeywordAttribute(FieldInfo field)
		{
			return field.GetCustomAttribute<KeywordAttribute>() ?? new KeywordAttribute(field.Name, null);
		}

		/// <summary>
		/// Returns null and empty input unchanged; text without a trailing ASCII or full-width
		/// colon is also returned unchanged, trailing spaces included. Example: "Select：  " becomes
		/// "Select".
		/// </summary>
		private static string TrimTrailingPromptColon(string preMessage)
		{
			if (preMessage == null)
				return null;

			if (preMessage.Length == 0)
				return preMessage;

			string normalized = preMessage.TrimEnd(' ', '\t');
			if (!(normalized.EndsWith(":", StringComparison.Ordinal) || normalized.EndsWith("：", StringComparison.Ordinal)))
				return preMessage;

			return normalized.TrimEnd(':', '：', ' ', '\t');
		}
	}
}
