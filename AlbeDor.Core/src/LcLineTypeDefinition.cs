/*
 * Parses a linetype definition given as two text lines into a name, a description and an array of
 * pattern descriptors. The first line supplies the name and description as comma-separated fields.
 * The second line, after its leading characters are dropped, is split by acd into items, and a
 * bracketed item is kept whole. The two-line ParseDefinition reports failures as false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public class LcLineTypeDefinition
    {
        /// <summary>
        /// 线型名称
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 整个线型的描述
        /// </summary>
        public string Description { get; private set; } = "";

        /// <summary>
        /// 线段模式
        /// </summary>
        public string[] Descriptors { get; protected set; }

        /// <summary>
        /// 文本内联形状信息，集合项为，Item1: 字体文件，Item2: 指定形状号
        /// </summary>
        public List<List<string>> TextShapeInfo { get; private set; }

        public LcLineTypeDefinition()
        {
        }

        public LcLineTypeDefinition(string firstLine, string secondLine, bool isRead = true)
        {
            // With isRead false the two lines are stored verbatim as name and description and
            // nothing is parsed, so Descriptors stays null.
            if (!isRead)
            {
                Name = firstLine;
                Description = secondLine;
                return;
            }
            ParseDefinition(firstLine, secondLine);
        }

        public virtual bool ParseDefinition(string firstLine, string secondLine)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(firstLine))
                {
                    return false;
                }

                // Check for leading "*"
                string str = firstLine.TrimStart();
                // A missing "*" is added so that the next step can drop the first character in
                // every case.
                if (!str.StartsWith("*", StringComparison.Ordinal))
                {
                    str = "*" + str;
                }

                // Remove leading "*"
                str = str.slice(1);
                var arrStr = str.split(",");
                // An empty first field, as in "*,Dashed", gives no name, so parsing fails.
                if (arrStr == null || arrStr.Length == 0 || string.IsNullOrEmpty(arrStr[0]))
                {
                    return false;
                }

                // Set linetype name
                Name = arrStr[0];

                // Set linetype description
                Description = arrStr.Length > 1 ? arrStr[1] : "";

                // Remove leading "A,"
                secondLine = secondLine.slice(2);
                TextShapeInfo = new List<List<string>>();

                var secStrSpan = secondLine.AsSpan();
                var desc = new List<string>();
                acd(desc, secStrSpan);
                Descriptors = desc.ToArray();
                return true;
            }
            catch (Exception)
            {
                // Any exception ends in false, including one from a second line with a "[" that
                // has no closing "]".
                return false;
            }
        }

        public bool ParseDefinition(string str)
        {
            // The text must hold both lines separated by Environment.NewLine; the first two pieces
            // are handed on and any further lines are ignored.
            var value = str.split(System.Environment.NewLine);
            return ParseDefinition(value[0], value[1]);
        }

        /// <summary>
        /// Recursively consumes the descriptor text, one item per call, appending each to desc. A
        /// plain item runs to the next comma. An item starting with "[" runs to the first "]" and
        /// is added without its brackets, keeping any commas inside. For example
        /// "12.7,[GAS,S=2.54],-5.08" yields "12.7", "GAS,S=2.54" and "-5.08".
        /// </summary>
        internal static void acd(List<string> desc, ReadOnlySpan<Char> secStr)
        {
            if (secStr.Length > 0 && secStr[0] == '[')
            {
                int index = secStr.IndexOf(']');
                string text = secStr.Slice(1, index - 1).ToString();

                desc.Add(text);
                if (secStr.Length == index + 1)
                {
                    return;
                }
                // Skipping index + 2 steps over the "]" and the separator that follows it.
                secStr = secStr.Slice(index + 2);
            }
            else
            {
                int index = secStr.IndexOf(',');
                if (index == -1)
                {
                    desc.Add(secStr.ToString());
                    return;
                }
                desc.Add(secStr.Slice(0, index).ToString());
                // A trailing comma leaves nothing behind, so no empty final item is added.
                secStr = secStr.Slice(index + 1);
            }
            // Recursion stops when no characters remain.
            if (secStr.Length > 0)
            {
                acd(desc, secStr);
            }
        }
    }
}
