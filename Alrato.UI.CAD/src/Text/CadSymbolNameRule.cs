using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace Alrato.UI.CAD.Text;

/// <summary>
/// <para><b>CAD 符号名称校验规则</b></para>
/// <para>
/// 提供基于 AutoCAD SDK 规则的字符与名称长度校验逻辑。
/// CAD 严格规定，禁止在符号表（如图层、块、样式）的名称中包含：
/// 斜杠 (<c>\</c>, <c>/</c>)、冒号 (<c>:</c>)、星号 (<c>*</c>)、
/// 问号 (<c>?</c>)、双引号 (<c>"</c>)、尖括号 (<c>&lt;</c>, <c>&gt;</c>)、
/// 竖线 (<c>|</c>) 以及等号 (<c>=</c>) 等。
/// </para>
/// <para>
/// 另外，默认情况下，CAD 不允许使用纯空格作为名称。
/// </para>
/// </summary>
public sealed class CadSymbolNameRule : ValidationRule
{
    /// <summary>
    /// CAD 禁用的核心非法字符全集：
    /// <list type="bullet">
    /// <item><description><c>\</c> 反斜杠</description></item>
    /// <item><description><c>/</c> 正斜杠</description></item>
    /// <item><description><c>:</c> 冒号</description></item>
    /// <item><description><c>*</c> 星号</description></item>
    /// <item><description><c>?</c> 问号</description></item>
    /// <item><description><c>&quot;</c> 双引号</description></item>
    /// <item><description><c>&lt;</c> 左尖括号</description></item>
    /// <item><description><c>&gt;</c> 右尖括号</description></item>
    /// <item><description><c>|</c> 竖线</description></item>
    /// <item><description><c>=</c> 等号</description></item>
    /// </list>
    /// </summary>
    public static readonly char[] IllegalCharacters = new[]
    {
        '\\', '/', ':', '*', '?', '"', '<', '>', '|', '='
    };

    /// <summary>
    /// 允许为空或仅包含空格的字符串。
    /// 默认值为 <see langword="false" />，即不允许为空。
    /// 在图层样式输入框等绑定场景中，为了允许用户清空文字来使用默认值，可以开启此属性。
    /// </summary>
    public bool AllowEmpty { get; set; }

    /// <summary>
    /// CAD 符号名称的最大长度。
    /// 默认值为 CAD 的标准上限 255。
    /// 如果想放宽限制或为了通过特定的外部校验，可修改此属性。
    /// </summary>
    public int MaxLength { get; set; } = 255;

    /// <inheritdoc />
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // A non-string value becomes null and is treated as empty, so it passes only when
        // AllowEmpty is set.
        var inputText = value as string;
        return IsValidSymbolName(inputText, AllowEmpty, MaxLength, out var reason)
            ? ValidationResult.ValidResult
            : new ValidationResult(false, reason);
    }

    /// <summary>
    /// 静态工具方法：校验字符串是否符合 CAD 规范的符号名称。
    /// </summary>
    public static bool IsValidSymbolName(
        string? name,
        bool allowEmpty,
        int maxLength,
        out string? errorMessage)
    {
        // Null, empty and whitespace-only text are settled here, so later steps can rely on
        // non-null text with content.
        if (string.IsNullOrWhiteSpace(name))
        {
            if (allowEmpty)
            {
                errorMessage = null;
                return true;
            }
            else
            {
                errorMessage = "CAD 符号名称不能为空或仅包含空格。";
                return false;
            }
        }

        // Length and characters are checked on the trimmed name, so edge spaces neither count
        // toward maxLength nor fail validation. For example, "  A  " passes with maxLength 1.
        var trimmed = name.Trim();
        if (trimmed.Length > maxLength)
        {
            errorMessage = $"CAD 符号名称长度不能超过 {maxLength} 个字符。";
            return false;
        }

        // Only the first illegal character found is reported.
        var illegalCharIndex = trimmed.IndexOfAny(IllegalCharacters);
        if (illegalCharIndex >= 0)
        {
            var illegalChar = trimmed[illegalCharIndex];
            errorMessage = $"名称中不能包含非法字符 '{illegalChar}'（禁止使用: \\ / : * ? \" < > | =）。";
            return false;
        }

        errorMessage = null;
        return true;
    }

    /// <summary>
    /// 判断某个单字符是否是 CAD 非法字符。
    /// </summary>
    public static bool IsIllegalCharacter(char c) => IllegalCharacters.Contains(c);

    /// <summary>
    /// 静态工具方法：将包含非法字符的字符串清洗为合法的符号名称。
    /// </summary>
    public static string Sanitize(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        // Illegal characters are removed, not replaced, and the result is trimmed; e.g. " a/b "
        // becomes "ab". Whitespace-only input returns empty.
        var chars = input.Where(c => !IsIllegalCharacter(c)).ToArray();
        return new string(chars).Trim();
    }
}
