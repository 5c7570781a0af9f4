/*
 * Parses delimited name/value text such as "a:1;b:2" into a NameValueCollection and writes it back
 * out. NameValueString keeps a pair separator (SplitChar, default ";") and a name/value link
 * (LinkChar, default ":"). It fills itself through Reset and renders through ToString, and both
 * its equality and its hash compare that rendered text. NameValueStringConverter is attached
 * through the TypeConverter attribute, so component-model code can turn a string into a
 * NameValueString and back, or describe it by constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// 用于字符串类型转换的转换器
    /// </summary>
    public class NameValueStringConverter : TypeConverter
    {
        /// <summary>
        /// 指示此转换器能否将给定类型的对象转换为NameValueString类型
        /// </summary>
        /// <param name="context"></param>
        /// <param name="sourceType"></param>
        /// <returns></returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Only strings are accepted directly; other source types follow the base TypeConverter
            // rules.
            if (sourceType == typeof(String))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// 将字符串转换为NameValueString类型
        /// </summary>
        /// <param name="context"></param>
        /// <param name="culture"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public override Object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, Object value)
        {
            if (value != null && value is String)
            {
                // Uses the single-string constructor, so the default ";" and ":" separators apply
                // and values are unescaped.
                return new NameValueString((String)value);
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// 指示此转换器能否将NameValueString类型转换为给定类型
        /// </summary>
        /// <param name="context"></param>
        /// <param name="destinationType"></param>
        /// <returns></returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(InstanceDescriptor))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// 将NameValueString类型转换为指定类型对象
        /// </summary>
        /// <param name="context"></param>
        /// <param name="culture"></param>
        /// <param name="value"></param>
        /// <param name="destinationType"></param>
        /// <returns></returns>
        public override Object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, Object value, Type destinationType)
        {
            if (value != null && value is NameValueString)
            {
                NameValueString nameValueString = (NameValueString)value;
                if (destinationType == typeof(String))
                {
                    // Renders with ToString(), which escapes values and uses the instance's own
                    // separators.
                    return nameValueString == null ? null : nameValueString.ToString();
                }
                else if (destinationType == typeof(InstanceDescriptor))
                {
                    // Looks up the four-argument constructor (text, split, link, unescape) by its
                    // parameter types; if that signature changes, ci is null and the call falls
                    // through to the base converter.
                    ConstructorInfo ci = typeof(NameValueString).GetConstructor(new Type[] { typeof(String), typeof(String), typeof(String), typeof(bool) });
                    if (ci != null)
                    {
                        // Describes how to rebuild the value through the constructor taking text and
                        // delimiters, used when designer code is generated.
                        return new InstanceDescriptor(ci, new Object[] { nameValueString.ToString(), nameValueString.SplitChar, nameValueString.LinkChar, true });
                    }
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// 验证对象是否是有效类型
        /// 一种类型转换器支持验证，则会实现该功能，若不支持，则默认返回true
        /// </summary>
        /// <param name="context"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public override bool IsValid(ITypeDescriptorContext context, Object value)
        {
            return true;
        }
    }

    /// <summary>
    /// 支持字符串与NameValueString类型转换的工具类，目前该类只为字符串类型建立类型转换器，（可为可序列化类型建立类型元数据）
    /// </summary>
    [TypeConverter(typeof(NameValueStringConverter))]
    public class NameValueString : NameValueCollection
    {
        /// <summary>
        /// Each character of SplitChar and LinkChar acts as a separate delimiter when parsing,
        /// because Reset splits on ToCharArray.
        /// </summary>
        String splitChar = ";";
        public String SplitChar { get { return splitChar; } set { splitChar = value; } }

        String linkChar = ":";
        public String LinkChar { get { return linkChar; } set { linkChar = value; } }

        /// <summary>
        /// 采用默认初始化规则进行初始化
        /// </summary>
        public NameValueString()
        {
        }

        /// <summary>
        /// 根据字符串类型参数初始化
        /// </summary>
        /// <param name="nameValueString"></param>
        public NameValueString(String nameValueString)
        {
            // Null text leaves the collection empty with the default separators; values are always
            // unescaped here.
            if (nameValueString != null)
            {
                Reset(nameValueString, true);
            }
        }

        public NameValueString(String nameValueString, bool unescape)
        {
            Reset(nameValueString, unescape);
        }

        public NameValueString(String nameValueString, bool queryString, bool unescape)
        {
            // Switches to query-string separators, so "x=1&y=2" parses into the names x and y.
            splitChar = "&"; linkChar = "=";
            Reset(nameValueString, unescape);
        }

        public NameValueString(String nameValueString, String splitChar, String linkChar, bool unescape)
        {
            // The separators must be set before Reset runs, since parsing reads them.
            this.splitChar = splitChar; this.linkChar = linkChar;
            Reset(nameValueString, unescape);
        }

        public bool ContainsName(String name)
        {
            // Compares keys with ==, so this check is case-sensitive, while the indexer and
            // GetValues lookups use the collection's default case-insensitive comparer.
            for (int i = 0; i < Keys.Count; i++)
            {
                if (GetKey(i) == name) return true;
            }
            return false;
        }

        /// <summary>
        /// 按值的一部分删除
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void Remove(string name, string value)
        {
            // Repeated Add calls under one name keep the values separately. Only the first equal
            // value is removed, and the rest is written back with Set as one comma-joined value:
            // "a","b","a" minus "a" becomes the single value "b,a".
            String[] values = GetValues(name);
            if (values == null || values.Length == 0) return;
            List<String> valueList = new List<String>(values);
            int n = valueList.IndexOf(value);
            if (n >= 0)
            {
                valueList.RemoveAt(n);
            }
            // When the last value is removed, the name stays, holding an empty string.
            Set(name, String.Join(",", valueList));
        }

        /// <summary>
        /// 从一个已有的NameValueString字符串中解析出里边的键值对
        /// </summary>
        /// <param name="nameValueString"></param>
        public void Reset(String nameValueString, bool unescape)
        {
            // Any previous pairs are cleared first, so Reset replaces the contents rather than
            // adding to them.
            if (String.IsNullOrEmpty(nameValueString)) { Clear(); return; }
            String[] keyValues = null;
            Clear();
            // Empty pieces between repeated separators are dropped. Each piece is trimmed, then
            // split at the first link character only. With unescape false, "a:1; b : x:y ;c" gives
            // a="1", b="x:y" and c="".
            keyValues = nameValueString.Split(splitChar.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < keyValues.Length; i++)
            {
                if (keyValues[i].Trim() != "")
                {
                    String[] keyAndValue = keyValues[i].Trim().Split(linkChar.ToCharArray(), 2);
                    String key = keyAndValue[0].Trim();
                    if (keyAndValue.Length > 1)
                    {
                        String value = unescape ? StringUtility.Unescape(keyAndValue[1]) : keyAndValue[1];
                        // Values are trimmed after unescaping, so spaces that unescaping produces
                        // at either end are removed too.
                        Add(key, value.Trim());
                    }
                    else
                    {
                        // A piece with no link character becomes a name with an empty value rather
                        // than being dropped.
                        Add(key, "");
                    }
                }
            }
        }

        /// <summary>
        /// 重载Add方法，支持连续添加
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public new NameValueString Add(String name, String value)
        {
            // Hides the base Add to return this, so calls chain as nvs.Add("a","1").Add("b","2");
            // a call made through a NameValueCollection reference still reaches the base method.
            base.Add(name, value);
            return this;
        }

        /// <summary>
        /// 获取全部Key
        /// </summary>
        /// <returns></returns>
        public string[] GetKeys()
        {
            String[] Keys = new String[this.Keys.Count];
            for (int i = 0; i < this.Keys.Count; i++)
            {
                Keys[i] = this.Keys[i];
            }
            return Keys;
        }

        /// <summary>
        /// 获取全部Value
        /// </summary>
        /// <returns></returns>
        public string[] GetValues()
        {
            String[] Values = new String[Count];
            for (int i = 0; i < this.Keys.Count; i++)
            {
                // this[i] returns all values of the i-th name joined by commas, so the array lines
                // up with GetKeys.
                Values[i] = this[i];
            }
            return Values;
        }

        /// <summary>
        /// 根据同名键的值设置本对象的值
        /// </summary>
        /// <param name="onlySetEmpty">只设置空值</param>
        public void SetValues(NameValueString nvs, bool onlySetEmpty)
        {
            for (int i = 0; i < nvs.Count; i++)
            {
                String key = nvs.Keys[i];
                // nvs[i] is the comma-joined value of the i-th name, so several values arrive as
                // one.
                String value = nvs[i];
                // Only names already present here with a non-null value are updated, and names
                // found only in nvs are ignored. With this {a:"", b:"x"} and nvs {a:"1", b:"2",
                // c:"3"}, onlySetEmpty true gives a="1", b="x", while false gives a="1", b="2"; c
                // is never added.
                if (onlySetEmpty)
                {
                    if (this[key] != null && String.IsNullOrEmpty(this[key]))
                    {
                        this[key] = value;
                    }
                }
                else
                {
                    if (this[key] != null)
                    {
                        this[key] = value;
                    }
                }
            }
        }

        /// <summary>
        /// 全值的设置
        /// </summary>
        /// <param name="nvs"></param>
        public void SetValues(NameValueString nvs)
        {
            SetValues(nvs, false);
        }

        /// <summary>
        /// 按键的归并
        /// </summary>
        /// <param name="nvs"></param>
        /// <param name="onlySetEmpty"></param>
        public void MergeValues(NameValueString nvs, bool onlySetEmpty)
        {
            for (int i = 0; i < nvs.Count; i++)
            {
                String key = nvs.Keys[i];
                String value = nvs[i];
                // Like SetValues, except that names missing here are added too; for the same
                // inputs, onlySetEmpty true gives a="1", b="x", c="3", and false gives a="1",
                // b="2", c="3".
                if (onlySetEmpty)
                {
                    if (this[key] != null && String.IsNullOrEmpty(this[key]))
                    {
                        this[key] = value;
                    }
                    // A name present with a null value counts as missing and goes through Set,
                    // which replaces it.
                    if (this[key] == null)
                    {
                        Set(key, value);
                    }
                }
                else
                {
                    if (this[key] != null)
                    {
                        this[key] = value;
                    }
                    else
                    {
                        Set(key, value);
                    }
                }
            }
        }


        /// <summary>
        /// 归并值的全部设置
        /// </summary>
        /// <param name="nvs"></param>
        public void MergeValues(NameValueString nvs)
        {
            MergeValues(nvs, false);
        }

        public override String ToString()
        {
            return ToString(true);
        }

        public String ToString(bool escape, String linkChar = null, String splitChar = null)
        {
            // The optional arguments override the stored separators for this call only;
            // ToString(false, "=", "&") on {a:"1", b:"2"} gives "a=1&b=2".
            String _linkChar = linkChar == null ? this.linkChar : linkChar;
            String _splitChar = splitChar == null ? this.splitChar : splitChar;
            // An empty collection renders as "", which skips the trimming at the end.
            if (this.Count == 0) { return ""; }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Count; i++)
            {
                sb.Append(this.Keys[i]); sb.Append(_linkChar);
                // Get(i) joins repeated values with commas before escaping, so a multi-valued name
                // is written as one pair.
                if (escape) { sb.Append(StringUtility.Escape(this.Get(i))); }
                else { sb.Append(this.Get(i)); }
                sb.Append(_splitChar);
            }
            // Every pair is followed by the separator, and the last appended character is cut off
            // here.
            return sb.ToString().Substring(0, sb.Length - 1);
        }

        public override Int32 GetHashCode()
        {
            // The hash follows the rendered text, so it changes whenever the contents or
            // separators change.
            return this.ToString().GetHashCode();
        }

        public override Boolean Equals(Object obj)
        {
            if (obj != null && obj is NameValueString)
            {
                // Two instances are equal when their escaped renderings match: same names, values,
                // separators and order, so {a,b} and {b,a} differ.
                if (obj.ToString() == this.ToString()) { return true; }
                return false;
            }
            return false;
        }

        public NameValueString Clone()
        {
            NameValueString newOne = new NameValueString();
            newOne.SplitChar = this.SplitChar;
            newOne.LinkChar = this.LinkChar;
            for (int i = 0; i < this.Count; i++)
            {
                // Each name is copied with its comma-joined value, so a name holding "a" and "b"
                // becomes the single value "a,b" in the copy.
                newOne.Add(AllKeys[i], Get(i));
            }
            return newOne;
        }
    }
}
