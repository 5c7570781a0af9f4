using System.Runtime.CompilerServices;

namespace Alrato.Core;

/// <summary>
/// Argument checks that name the offending argument as written at the call site.
/// </summary>
public static class Verify
{
    public static void NotNullOrWhiteSpace(string value, [CallerArgumentExpression(nameof(value))] string paramName = null)
    {
        if (value is null)
            throw new ArgumentNullException(paramName);
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("不能为空或空白。", paramName);
    }

    public static void NotNullOrEmpty<T>(IEnumerable<T> value, [CallerArgumentExpression(nameof(value))] string paramName = null)
    {
        if (value is null)
            throw new ArgumentNullException(paramName);
        if (!value.Any())
            throw new ArgumentException("不能为空。", paramName);
    }
}
