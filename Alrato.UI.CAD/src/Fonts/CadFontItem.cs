/*
 * A read-only record describing one CAD font entry; text fields default to empty strings, and the
 * computed texts join a kind label and a status label into a summary and a multi-line tooltip.
 */
namespace Alrato.UI.CAD.Fonts;

public sealed record CadFontItem
{
    public string Id { get; init; } = "";
    public string Declaration { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public CadFontKind Kind { get; init; }
    public CadFontStatus Status { get; init; }
    public string ResolvedPath { get; init; } = "";
    public string Diagnostic { get; init; } = "";
    public string WindowsFamilyName { get; init; } = "";
    public string SearchAliases { get; init; } = "";

    public string Summary => KindText + " · " + StatusText;
    /// <summary>
    /// Path and diagnostic lines are added only when non-empty, so an entry with neither shows just
    /// three lines: name, summary and declaration.
    /// </summary>
    public string DetailsText => DisplayName + "\n" + Summary + "\n声明 " + Declaration +
        (ResolvedPath.Length == 0 ? "" : "\n路径 " + ResolvedPath) +
        (Diagnostic.Length == 0 ? "" : "\n" + Diagnostic);

    /// <summary>
    /// Kind values outside the four listed fall to an unknown-type label; StatusText below does the
    /// same with an unverified label for statuses beyond the four named.
    /// </summary>
    private string KindText => Kind switch
    {
        CadFontKind.Windows => "Windows 字体",
        CadFontKind.ShxText => "SHX 主字体",
        CadFontKind.BigFont => "BigFont 大字体",
        CadFontKind.Shape => "形定义",
        _ => "未知类型"
    };

    private string StatusText => Status switch
    {
        CadFontStatus.Resolved => "已解析",
        CadFontStatus.Missing => "缺失",
        CadFontStatus.Failed => "解析失败",
        CadFontStatus.NotDeclared => "未声明",
        _ => "未验证"
    };
}
