using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Alrato.Core.Utils
{
    public static class ParameterNameUtils
    {
        /// <summary>
        /// 处理参数名,例如 num<1>对象到 num
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string ProcessName(string name)
        {
            // Null or empty is returned as is; otherwise the name is trimmed and each <...> group
            // removed, so " num<1> " becomes "num". An unmatched '<' is kept.
            if (string.IsNullOrEmpty(name)) return name;

            // 正则表达式模式：匹配一对尖括号及其内部所有字符
            // 然后移除这对尖括号及其内部的所有内容
            string pattern = @"<[^>]*>";
            return Regex.Replace(name.Trim(), pattern, "");
        }

        /// <summary>
        /// 判断是否包含 # 或 * 这两种通配符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool ContainsSharpOrStarChar(string str)
        {
            // A null string throws ArgumentNullException from Any.
            return str.Any(c => c == '#' || c == '*');
        }


        /// <summary>
        /// 集合是否包含给定的值
        /// </summary>
        /// <param name="parameterNames"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool ContainsOrMatch(this IReadOnlyList<string> parameterNames, string name)
        {
            // 检查当前模型的支持参数，是否包含通配符，如果包含，则采用pattern匹配，如果出现匹配情况，则认定通过
            if (parameterNames.Any(ContainsSharpOrStarChar) && parameterNames.Any(p => IsMatch(p, name)))
            {
                // Some wildcard entry in the list matched name; once the list has any wildcard,
                // literal entries are tested through IsMatch too, which for them means exact
                // equality.
                return true;
            }
            // 检查当前模型参数，后者给定的参数名，是否包含通配符，如果包含，则采用反向pattern匹配，如果出现匹配情况，则认定通过
            if (ContainsSharpOrStarChar(name))
            {
                // Reverse direction: name is the pattern, so "L*" matches the entry "L1". A null
                // name throws above.
                return parameterNames.Any(p => IsMatch(name, p));
            }
            // 最后采用字符串完全匹配
            return parameterNames.Contains(name);
        }

        /// <summary>
        /// 通配符匹配
        /// </summary>
        /// <param name="pattern">模式</param>
        /// <param name="input">输入</param>
        /// <returns>是否匹配</returns>
        public static bool IsMatch(string pattern, string input)
        {
            // 初始化指针
            int pIdx = 0, iIdx = 0;

            // The input may already be used up while wildcards remain, so "A*" still matches "A".
            while (pIdx < pattern.Length && iIdx <= input.Length)
            {
                // 当前字符是通配符 # 或 *
                if (pattern[pIdx] == '#' || pattern[pIdx] == '*')
                {
                    // 下一个字符索引
                    pIdx++;

                    // 如果通配符是最后一个字符，匹配剩余输入
                    if (pIdx == pattern.Length)
                    {
                        //匹配的参数，不能包含钢筋
                        while (iIdx < input.Length && input[iIdx] != '$')
                        {
                            // A trailing wildcard stops at the first '$', so the final check
                            // fails: "A*" matches "A12" but not "A1$2". Wildcards in the middle of
                            // a pattern may skip over '$'.
                            iIdx++;
                        }
                        // pIdx now equals pattern.Length, so this ends the loop.
                        continue;
                    }

                    // 寻找下一个匹配字符
                    for (; iIdx <= input.Length; iIdx++)
                    {
                        // Every split point is tried for the rest of the pattern, so "A*B"
                        // matches "AxBB". Both '#' and '*' match any run, including an empty one.
                        if (IsMatch(pattern.Substring(pIdx), input.Substring(iIdx)))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                // 当前字符不是通配符
                else
                {
                    // 检查输入是否已用尽
                    if (iIdx >= input.Length)
                    {
                        return false;
                    }

                    // 检查当前字符是否匹配
                    if (pattern[pIdx] != input[iIdx])
                    {
                        return false;
                    }

                    // 更改字符（注：不能写为 else，然后使用 continue）
                    pIdx++;
                    iIdx++;
                }
            }

            // 确保索引指向末尾
            return pIdx == pattern.Length && iIdx == input.Length;
        }

    }
}
