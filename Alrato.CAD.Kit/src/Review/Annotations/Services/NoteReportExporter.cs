/*
 * Exports every Kit note in a drawing to an xlsx report, one row per note with a PNG of the view
 * navigated to it. All notes are read first; then each is located, regenerated and captured, with
 * its stamp checked before and after capture. Whether capture succeeds or fails, the prior view,
 * space and implied selection are restored and verified before the workbook is written.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Layouts.Viewports.Interaction;
using Alrato.CAD.Kit.Review.Annotations.Calculation;
using Alrato.CAD.Kit.Review.Annotations.Interaction;
using Alrato.CAD.Kit.Review.Annotations.Models;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Review.Annotations.Services;
/// <summary>批注审阅报表导出器：截取批注图像并写 xlsx。</summary>
/// <remarks>
/// 职责：遍历所有批注 → 缩放定位 → 截图（PNG）→ 写 xlsx。
/// </remarks>
public static class NoteReportExporter
{

    private const uint PreviewWidth = 960, PreviewHeight = 600;

    public static void Export(Document document, string destination, string? template = null, CancellationToken token = default)
    {
        ViewportHostState.RequireDocument(document);
        var target = Path.GetFullPath(destination);
        var source = template is null ? null : Path.GetFullPath(template);
        NoteService service = new();
        var entries = service.Read(document.Database, out var failed, token);
        // Any unreadable note aborts the export before the view is touched, listing every failure.
        if (failed.Count > 0) throw new InvalidOperationException("存在无法读取的批注，停止导出：\n" + string.Join("\n", failed));
        if (entries.Count == 0) throw new InvalidOperationException("当前图纸没有可导出的 Kit 批注。");
        // View state, current space and selection are recorded before navigation so the finally
        // block can put them back.
        ViewportHostState captured = ViewportHostState.Capture(document);
        var originalSpace = document.Database.CurrentSpaceId;
        var selection = ReadSelection(document);
        List<NoteReportRow> rows = [];
        Exception? capture = null;
        try
        {
            using (NoteDisplayMode.Pause(document.Database))
            {
                foreach (var entry in entries)
                {
                    token.ThrowIfCancellationRequested();
                    ViewportHostState.RequireDocument(document);
                    // Comparing stamps with the first read rejects a note edited since then, and
                    // the fresh copy is the one located.
                    var latest = service.Read(document.Database, entry.Handle);
                    if (latest.Stamp != entry.Stamp) throw new InvalidOperationException("批注在导出期间改变，请刷新后重试。");
                    NoteNavigator.Locate(document, latest);
                    ViewportHostState.RequireDocument(document);
                    // The implied selection is cleared and the drawing regenerated before capture,
                    // so the preview comes from the redrawn view.
                    document.Editor.SetImpliedSelection([]);
                    document.Editor.Regen();
                    token.ThrowIfCancellationRequested();
                    ViewportHostState.RequireDocument(document);
                    using Bitmap bitmap = document.CapturePreviewImage(PreviewWidth, PreviewHeight);
                    ViewportHostState.RequireDocument(document);
                    // A second stamp check catches edits made during the capture itself.
                    if (service.Read(document.Database, entry.Handle).Stamp != entry.Stamp) throw new InvalidOperationException("批注在截图期间改变，请刷新后重试。");
                    using MemoryStream stream = new();
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    // Row numbers start at 1 and follow the read order.
                    rows.Add(new(rows.Count + 1, KindName(entry.Draft.Kind), NoteKinds.ReportText(entry.Draft), entry.Layout,
                        entry.Handle, stream.ToArray(), entry.Draft.Attachments));
                }
            }
        }
        catch (Exception exception) { capture = exception; Debug.WriteLine("[Alrato.CAD.Kit.Note][report capture] " + exception); throw; }
        finally
        {
            try
            {
                // The display-mode pause has already ended here, and the space is rechecked after
                // each step so the old selection is reapplied only while the original space is
                // current.
                captured.Restore(document, true);
                RequireOriginJig(document, originalSpace);
                document.Editor.SetImpliedSelection(selection);
                RequireOriginJig(document, originalSpace);
                document.Editor.Regen();
                RequireOriginJig(document, originalSpace);
                // The sets are compared, so order and duplicate ids do not matter, and a mismatch
                // stops the workbook from being written.
                if (!ReadSelection(document).ToHashSet().SetEquals(selection))
                    throw new InvalidOperationException("宿主未完整恢复导出前的选择，报表未发布。");
            }
            catch (Exception restore)
            {
                Debug.WriteLine("[Alrato.CAD.Kit.Note][report restore] " + restore);
                // A throw from finally would replace the capture exception, so both are wrapped
                // together when both failed.
                if (capture is not null) throw new AggregateException("批注截图失败，且未能恢复入口布局、视图或选择。", capture, restore);
                throw;
            }
        }
        token.ThrowIfCancellationRequested();
        // Reached only after capture and restoration both succeed and no cancellation is pending.
        NoteWorkbookWriter.Write(target, rows, source, token);
    }
    private static ObjectId[] ReadSelection(Document document)
    {
        var selection = document.Editor.SelectImplied();
        // The selection set is disposed after its ids are read, and any status other than OK
        // yields an empty array.
        using var set = selection.Status == PromptStatus.OK ? selection.Value : null;
        return set?.GetObjectIds() ?? [];
    }
    /// <summary>按批注类型返回报表中使用的类型名（中文）。</summary>
    /// <param name="kind">批注类型枚举。</param>
    /// <returns>对应的中文显示名。</returns>
    private static string KindName(NoteKind kind) => kind switch
    {
        NoteKind.Text => "文字",
        NoteKind.Rectangle => "矩形",
        NoteKind.Polygon => "多边形",
        NoteKind.Cloud => "云线",
        NoteKind.Tick => "勾号",
        NoteKind.Cross => "叉号",
        NoteKind.Question => "问号",
        NoteKind.Image => "图片",
        NoteKind.Ink => "手写",
        _ => "未知"
    };
    private static void RequireOriginJig(Document document, ObjectId originalSpace)
    {
        ViewportHostState.RequireDocument(document);
        // Restoring the old selection is refused when the current space differs from the one
        // recorded before export.
        if (!document.Database.CurrentSpaceId.Equals(originalSpace))
            throw new InvalidOperationException("宿主未恢复导出前的空间，不能恢复旧选集。");
    }
}
