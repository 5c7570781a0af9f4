/*
 * An immutable pick result. Confirmed always carries a non-null value, Cancelled carries nothing,
 * and Failed carries only the error text. The private constructor leaves these three factories as
 * the only way to create a result.
 */
namespace Alrato.UI.CAD.Pickers;

/// <summary>
/// 选值结果。
/// </summary>
/// <typeparam name="T">选中的基础设施值类型。</typeparam>
public sealed class CadPickerResult<T>
    where T : class
{
    private CadPickerResult(CadPickerStatus status, T? value, string? error)
    {
        Status = status;
        Value = value;
        Error = error;
    }

    public CadPickerStatus Status { get; }
    public T? Value { get; }
    public string? Error { get; }

    public static CadPickerResult<T> Confirmed(T value) =>
        new(CadPickerStatus.Confirmed, value ?? throw new ArgumentNullException(nameof(value)), null);

    public static CadPickerResult<T> Cancelled() => new(CadPickerStatus.Cancelled, null, null);

    public static CadPickerResult<T> Failed(string error) => new(CadPickerStatus.Failed, null, error);
}
