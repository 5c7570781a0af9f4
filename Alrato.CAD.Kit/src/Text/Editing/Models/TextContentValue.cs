namespace Alrato.CAD.Kit.Text.Editing.Models;

/// <summary>
/// 文字内容值：原始内容、是否多行及可选的纯文本。
/// </summary>
public sealed record TextContentValue(string? Raw, bool Multiline)
{
    /// <summary>
    /// 原始文字内容。
    /// </summary>
    public string? Raw { get; init; } = Raw;
    /// <summary>
    /// 是否为多行文字。
    /// </summary>
    public bool Multiline { get; init; } = Multiline;
    /// <summary>
    /// 可选的纯文本表示。
    /// </summary>
    public string? PlainText { get; init; }
}
