/*
 * Holds a dash-and-gap pattern as numbers in DrawCommands and as formatted strings in Descriptors.
 * It prints the pattern in the two-line *name,description and A,... text form. The numeric
 * constructor derives Length and Descriptors from the commands, ToString fills in missing
 * Descriptors from DrawCommands, and Copy feeds that printed text through ParseDefinition.
 * ToTrimmedString gives the short number form used in both places.
 */
using AlbeDor.MathLib;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    // 通用线型定义：由dash与gap组成的绘制命令
    public class LcLineTypeCommonDefinition : LcLineTypeDefinition
    {
        // double[] DrawCommands代表dash与gap的绘制命令数组;// 负数表示gap但绘图时负数转为正。Continuous时为null
        public double[] DrawCommands;

        // 如果线型定义包含外部文件(如txt中的 X,Y ,  S=   ,U= R= A=等控制)
        public System.Collections.Generic.Dictionary<int, AlbeDor.MathLib.SpecialLineTypeProps> TextShapeLTInfos;

        public bool IsShape;

        /// <summary>
        /// 线型实际总长度,即DrawCommands中绝对值之和,但线型里面也设置了。
        /// </summary>
        public double Length
        {
            get;set;
        }

        public LcLineTypeCommonDefinition() { }
        public LcLineTypeCommonDefinition(string firstLine, string secondLine) : base(firstLine, secondLine, true) { }

        public LcLineTypeCommonDefinition(string name, string description, double length, double[] drawCommands) : base(name, description, false)
        {
            // A length of 0 means compute it: {.25,-.1} sums its absolute values to .35, and the
            // result is then rounded to two decimals.
            this.Length = length == 0 ? (drawCommands == null ? 0 : drawCommands.Sum(d => Math.Abs(d))) : length;
            this.Length = Math.Round(this.Length, 2);
            this.DrawCommands = drawCommands;

            if (drawCommands != null && drawCommands.Length > 0) // 为了ToString兼容。 序列化后保存完整的字符串描述。
            {
                Descriptors = drawCommands.Select(d => ToTrimmedString(d)).ToArray();
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            // Descriptors filled here stay on the object, so calling ToString can change its
            // state.
            if (this.Descriptors == null)
            {
                if (this.DrawCommands != null && this.DrawCommands.Length > 0)
                    Descriptors = this.DrawCommands.Select(cmd => ToTrimmedString(cmd)).ToArray();
                else
                    return null; // 直线   	 	If empty/null return straight
            }

            builder.AppendLine(@"*" + this.Name + "," + this.Description);
            // Entries starting with a quote or naming a .shx file are wrapped in brackets; for
            // DASH the output is the *DASH header line and then A,.25,-.1, each line ending in
            // Environment.NewLine.
            builder.AppendLine(@"A," + string.Join(@",", Descriptors.Select(ds => (ds.StartsWith("\"") || ds.Contains(".shx")) ? "[" + ds + "]" : ds)));
            //[A,.25,-.1,["ANNOFONT",gel.shx,S=.150,X=-.100,Y=-.050],-.1,.25,-.15]
            //[A,.5,-.2,1,-.2]

            return builder.ToString();
        }

        public void Copy(LcLineTypeCommonDefinition source)
        {
            // Copies by printing the source and parsing the text, so only what ToString writes
            // survives; a continuous source yields null and leaves an empty pattern.
            string text = source.ToString();
            if (text == null)
            {
                this.DrawCommands = null;
                this.Descriptors = null;
                return;
            }
            this.ParseDefinition(text);
        }

        const string doubleFormatString = "0.00";  // 1.00
        public static string ToTrimmedString(double value)
        {
            // Zero, which -0 also equals, returns 0.0 instead of the .0 that the trimming below
            // would give.
            if (value == 0)   // 处理0
                return "0.0"; // -0
            string valueString = value.ToString(doubleFormatString, CultureInfo.InvariantCulture);
            if (valueString.StartsWith("0."))
                valueString = valueString.Substring(1);
            else if (valueString.StartsWith("-0."))
                valueString = "-" + valueString.Substring(2);

            // Only one trailing zero is dropped: .25 stays .25, -0.1 becomes -.1, and 1 becomes
            // 1.0.
            if (valueString.EndsWith("0"))
                valueString = valueString.Substring(0, valueString.Length - 1);

            return valueString;
        }

    }

}
