/*
 * Defines the drawing-independent input for creating or replacing a note: its kind, text, drawing
 * options, boundary, text position, attachments, ink data and strokes.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Review.Annotations.Models;

public sealed record NoteAttachment(string Name, string Description, string MediaType, byte[] Bytes);

public sealed record NoteDraft(
    NoteKind Kind,
    string Text,                           // 批注正文
    NoteOptions Options,                    // 颜色、文字样式、图层等绘制方式
    NotePoint[] Boundary,                  // 批注在图纸上的边框
    NotePoint TextPosition,                // 文本放在哪里
    NoteAttachment[] Attachments,          // 随批注一起存进图纸的文件
    byte[] InkData,                        // 手绘墨迹原始数据
    NoteStroke[] Strokes)                  // 手绘的笔画
{
    /// <summary>
    /// Starts a note with empty text, no boundary, attachments, ink or strokes, and a default text
    /// position; only the kind and options are given.
    /// </summary>
    public static NoteDraft Empty(NoteKind kind, NoteOptions options) =>
        new(kind, "", options, [], default, [], [], []);
}
