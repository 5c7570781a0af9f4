/*
 * Parses delimited name/value text such as "a:1;b:2" into a NameValueCollection subclass and
 * writes it back, with a TypeConverter so the type can be read from a string and emitted as
 * designer code. Reset clears the collection and reparses with the current SplitChar and LinkChar,
 * so every constructor sets the delimiters before calling it. ToString joins the pairs again,
 * escaping through StringUtility by default. Equals and GetHashCode both work on that escaped
 * text. Repeated names follow NameValueCollection rules: their values are read back joined with
 * commas.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using System.ComponentModel.Design.Serialization;
using System.ComponentModel.Design;
using System.ComponentModel;
using System.Reflection;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// Type converter attached to NameValueString: reads it from any string and writes it to a
    /// string or to an InstanceDescriptor.
    /// </summary>
    public class NameValueStringConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// Strings go through the one-argument constructor, so the default ';' and ':' delimiters
        /// apply and the text is unescaped; other sources fall to the base converter.
        /// </summary>
        public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value)
        {
            if (value != null && value is string)
            {
                return new NameValueString((string)value);
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// Only InstanceDescriptor is added here; string targets are already accepted by the base
        /// TypeConverter, and ConvertTo handles them itself.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext? context, System.Type? destinationType)
        {

            if (destinationType == typeof(InstanceDescriptor))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        public override object? ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, System.Type? destinationType)
        {
            if (value != null && value is NameValueString)
            {
                NameValueString av = (NameValueString)value;
                // Produces the escaped form from ToString(), the same text the string constructor
                // accepts back.
                if (destinationType == typeof(string))
                {
                    if (av != null)
                    {
                        return av.ToString();
                    }
                    return null;
                }

                if (destinationType == typeof(InstanceDescriptor))
                {
                    // Looks up the public constructor taking text and delimiters so designer code can
                    // rebuild the object from its escaped text form.
                    ConstructorInfo? info = typeof(NameValueString).GetConstructor(new Type[] { typeof(string), typeof(string), typeof(string), typeof(bool) });
                    if (info != null)
                    {
                        // Passing true for unescape lets the constructor undo the escaping
                        // ToString() applied, so the rebuilt object gets the same pairs and
                        // delimiters.
                        return new InstanceDescriptor(info, new object[] { av.ToString(), av.SplitChar, av.LinkChar, true });
                    }
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// Any value counts as valid, including text that parses to an empty collection.
        /// </summary>
        public override bool IsValid(ITypeDescriptorContext? context, object? value)
        {
            return true;
        }
    }

    [TypeConverter(typeof(NameValueStringConverter))]
    public class NameValueString : NameValueCollection
    {

        /// <summary>
        /// Characters separating pairs: when parsing, each character of the string is its own
        /// separator, while ToString writes the whole string. Changing it does not reparse; it
        /// affects the next Reset and ToString.
        /// </summary>
        private string splitChar = ";";
        public string SplitChar
        {
            get { return splitChar; }
            set { splitChar = value; }
        }

        /// <summary>
        /// Characters separating a name from its value; parsing splits at the first occurrence of
        /// any of them.
        /// </summary>
        private string linkChar = ":";
        public string LinkChar
        {
            get { return linkChar; }
            set { linkChar = value; }
        }

        public NameValueString():base() { }

        /// <summary>
        /// A null argument leaves the collection empty without calling Reset; other text is
        /// unescaped and split with the default delimiters.
        /// </summary>
        public NameValueString(string nameValueString)
        {
            if (nameValueString != null)
            {
                Reset(nameValueString, true);
            }
        }

        public NameValueString(string nameValueString, bool unescape)
        {
            this.Reset(nameValueString, unescape);
        }

        /// <summary>
        /// Uses '&amp;' between pairs and '=' between name and value, so "x=1&amp;y=2" gives x =
        /// "1" and y = "2".
        /// </summary>
        public NameValueString(string nameValueString, bool queryString, bool unescape)
        {
            this.splitChar = "&";
            this.linkChar = "=";
            this.Reset(nameValueString, unescape);
        }

        /// <summary>
        /// Delimiters are stored before Reset because parsing reads them; the converter's
        /// InstanceDescriptor targets this constructor.
        /// </summary>
        public NameValueString(string nameValueString, string splitChar, string linkChar, bool unescape)
        {
            this.splitChar = splitChar;
            this.linkChar = linkChar;
            this.Reset(nameValueString, unescape);
        }

        /// <summary>
        /// Clears and reparses. Each character of SplitChar and LinkChar splits separately. Text
        /// after a second link character stays in the value, so "a:1:2" gives a = "1:2". A pair with no link
        /// character gets an empty value.
        /// </summary>
        public void Reset(string nameValueString, bool unescape)
        {
            // Null or empty text just empties the collection.
            if (string.IsNullOrEmpty(nameValueString))
            {
                Clear();
                return;
            }
            string[] pairs = null;

            Clear();
            // Example with defaults: "a:1; b : 2 ;;c" splits into "a:1", " b : 2 " and "c"; the
            // empty piece between ";;" is dropped.
            pairs = nameValueString.Split(this.splitChar.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++)
            {
                // Pieces made only of whitespace are skipped; the limit of 2 on the next split
                // keeps later link characters inside the value.
                if (pairs[i].Trim() != "")
                {
                    string[] nameAndValue = pairs[i].Trim().Split(this.linkChar.ToCharArray(), 2);
                    // Unescaping runs before trimming, so whitespace it reveals is trimmed as
                    // well; continuing the example, b gets "2" and c gets "".
                    string name = unescape ? StringUtility.Unescape(nameAndValue[0]) : nameAndValue[0];
                    if (nameAndValue.Length > 1)
                    {
                        string value = unescape ? StringUtility.Unescape(nameAndValue[1]) : nameAndValue[1];
                        // Goes through this class's Add, which appends, so a name seen twice keeps
                        // both values: "a:1;a:2" reads back as "1,2".
                        this.Add(name.Trim(), value.Trim());
                    }
                    else
                    {
                        this.Add(name.Trim(), "");
                    }
                }
            }
        }

        /// <summary>
        /// Appends through NameValueCollection.Add and returns this collection so calls can be
        /// chained.
        /// </summary>
        public NameValueString Add(string name, string value)
        {
            base.Add(name, value);
            return this;
        }

        /// <summary>
        /// Copies the distinct names in insertion order.
        /// </summary>
        public string[] GetKeys()
        {
            string[] arr = new string[this.Keys.Count];
            for (int i = 0; i < this.Keys.Count; i++)
                arr[i] = this.Keys[i];
            return arr;
        }

        /// <summary>
        /// One entry per distinct name, holding that name's values joined with commas by the
        /// indexer.
        /// </summary>
        public string[] GetValues()
        {
            string[] arr = new string[this.Count];
            for (int i = 0; i < this.Keys.Count; i++)
                arr[i] = this[i];
            return arr;
        }

        public override string ToString()
        {
            return ToString(true);
        }

        public string ToString(bool escape)
        {
            if (this.Count == 0)
            {
                return "";
            }
            // Writes name, LinkChar, value, SplitChar for each distinct name; {a:"1", b:"2"}
            // becomes "a:1;b:2;" before the final cut.
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < this.Count; i++)
            {
                if (escape)
                {
                    builder.Append(StringUtility.Escape(this.Keys[i]));
                }
                else
                {
                    builder.Append(this.Keys[i]);
                }
                builder.Append(this.linkChar);
                if (escape)
                {
                    builder.Append(StringUtility.Escape(base[i]));
                }
                else
                {
                    builder.Append(base[i]);
                }
                builder.Append(this.splitChar);
            }
            // Substring cuts one character, which with a one-character SplitChar is exactly the
            // trailing separator, giving "a:1;b:2".
            return builder.ToString().Substring(0, builder.Length - 1);
        }

        /// <summary>
        /// Hashes the escaped text, so objects equal under Equals get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        /// <summary>
        /// 判断是否相同(值大小写对比)
        /// </summary>
        /// <param name="obj">比较对象</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj != null && obj is NameValueString)
            {
                // Compares escaped text, so the same pairs in a different order, or with different
                // delimiters, are not equal.
                if (obj.ToString() == ToString())
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public NameValueString Clone()
        {
            // Delimiters are copied so the copy prints and reparses like the source.
            NameValueString result = new NameValueString();
            result.SplitChar = this.SplitChar;
            result.LinkChar = this.LinkChar;
            for (int i = 0; i < this.Count; i++)
            {
                // Get(i) returns the comma-joined values of the i-th name, so a name with several
                // values becomes one stored value holding the same text.
                result.Add(this.AllKeys[i], this.Get(i));
            }
            return result;
        }

        /// <summary>
        /// Compares with == and so is case-sensitive, unlike NameValueCollection's own lookups,
        /// which ignore case by default.
        /// </summary>
        public bool ContainsName(string name)
        {
            for(int i = 0; i < Keys.Count; i++)
            {
                if (GetKey(i) == name)
                {
                    return true;
                }
            }
            return false;
        }

        public void Remove(string name, string value)
        {
            // Removes only the first stored value equal to value: values ["1","2","1"] minus "1"
            // leave ["2","1"].
            string[] values = GetValues(name);
            // Nothing to do when the name is absent or has no values.
            if(values == null || values.Length == 0) { return; }

            int index = Array.IndexOf(values, value);
            if(index >= 0)
            {
                List<string> list = new List<string>(values);
                list.RemoveAt(index);
                values = list.ToArray();
            }

            // Set replaces all stored values with one comma-joined string such as "2,1"; this runs
            // even when value was not found, and removing the last value leaves the name with an
            // empty string.
            Set(name, string.Join(",", values));
        }
    }
}
