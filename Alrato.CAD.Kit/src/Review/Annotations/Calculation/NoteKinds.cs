/*
 * Supplies per-kind display names, default colour indices and the text written into reports for a
 * note draft.
 */
using Alrato.CAD.Kit.Review.Annotations.Models;

namespace Alrato.CAD.Kit.Review.Annotations.Calculation;

public static class NoteKinds {
    public static string Name(NoteKind kind) => kind switch {
        NoteKind.Text => "文字", NoteKind.Rectangle => "矩形范围", NoteKind.Polygon => "多边形范围",
        NoteKind.Cloud => "连续手绘云线", NoteKind.Tick => "勾号", NoteKind.Cross => "叉号",
        NoteKind.Question => "问号", NoteKind.Image => "图片", NoteKind.Ink => "手写",
        _ => "未知"
    };
    /// <summary>
    /// Tick gets 3, Question 2 and Image 4; every other kind falls back to 1.
    /// </summary>
    public static int DefaultColor(NoteKind kind) => kind switch { NoteKind.Tick => 3, NoteKind.Question => 2, NoteKind.Image => 4, _ => 1 };
    /// <summary>
    /// Non-blank draft text always wins. Otherwise symbol kinds report their mark and images report
    /// their attachment count, while other kinds report an empty string.
    /// </summary>
    public static string ReportText(NoteDraft draft) =>
        !string.IsNullOrWhiteSpace(draft.Text) ? draft.Text :
        draft.Kind switch {
            NoteKind.Tick => "√",
            NoteKind.Cross => "×",
            NoteKind.Question => "?",
            NoteKind.Image => $"{draft.Attachments.Length} 张图片，详见图片附件工作表。",
            _ => ""
        };
}
