/*
 * Registers two AutoCAD commands that audit the active drawing's external dependencies and differ
 * only in how they show the result. Both go through Run, which builds a DependencyAuditReport from
 * the document's database and hands it to a presenter. WriteReport prints a summary and one block
 * per entry on the command line, while ShowReport opens the report in a modal WPF window using the
 * current theme variant. Run catches any exception, writes it to debug output and reports the
 * message on the command line.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;
using Alrato.CAD.Kit.Delivery.Dependencies.Services;
using Alrato.CAD.Kit.Delivery.Dependencies.Views;
using Alrato.UI.CAD.Theming;
using Alrato.UI.CAD.Windows;

namespace Alrato.CAD.Kit.Delivery.Dependencies.Commands;

public static class DependencyAuditCommands
{
    [CommandMethod("FsCadKit", "FsCadDependencyAudit", CommandFlags.Modal | CommandFlags.NoUndoMarker)]
    public static void Audit() => Run(WriteReport);

    [CommandMethod("FsCadKit", "FsCadDependencyAuditWpf", CommandFlags.Modal | CommandFlags.NoUndoMarker)]
    public static void ShowReport() => Run((_, report) =>
        CadModalWindow.Show(new DependencyAuditWindow(report, CadThemeBridge.ReadCurrentVariant())));

    private static void Run(System.Action<Document, DependencyAuditReport> present)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;
        // With no active document the command does nothing and prints nothing.
        if (document == null) return;
        try
        {
            // Whether the drawing has a saved name is passed in so the service knows if a saved
            // DWG base directory exists.
            bool drawingFileKnown = document.IsNamedDrawing;
            DependencyAuditReport report = new DependencyAuditService().AnalyzeDrawing(document.Database, drawingFileKnown);
            present(document, report);
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Dependencies] " + ex);
            document.Editor.WriteMessage("\n依赖检查未完成：" + ex.Message);
        }
    }

    private static void WriteReport(Document document, DependencyAuditReport report)
    {
        Editor editor = document.Editor;
        editor.WriteMessage($"\n外部依赖 {report.Entries.Count} 项；读取{(report.IsComplete ? "完整" : "有失败")}；未递归扫描。");
        // Notes that no saved DWG base exists and no template folder was used to interpret
        // relative paths.
        if (!report.IsNamedDrawing) document.Editor.WriteMessage("\n当前没有已保存 DWG 基准；未使用模板目录解释相对路径。");
        // Each entry prints its stored path, base directory, host resolution, file evidence, any
        // read failure and its entity/owner reference pairs.
        foreach (DependencyEntry entry in report.Entries)
            document.Editor.WriteMessage(
                $"\n[{entry.Kind}] {entry.Name} [{entry.DefinitionKey}]；宿主={entry.HostState}；文件={entry.File.Status}；直接引用={entry.References.Count}；嵌套={entry.IsNested}" +
                $"\n  声明：{entry.StoredPath}" +
                $"\n  基准：{entry.DrawingDirectory}" +
                $"\n  宿主已有解析：{entry.HostResolvedPath}" +
                $"\n  文件证据：{entry.File.Path}；{entry.File.Reason}" +
                (entry.Diagnostic.Length == 0 ? "" : "\n  读取失败：" + entry.Diagnostic) +
                "\n  引用(实体/拥有者)：" + string.Join(", ", entry.References.Select(item => item.EntityKey + "/" + item.OwnerKey)));
        // Report-level read failures are printed after all entries.
        foreach (string message in report.Diagnostics) document.Editor.WriteMessage("\n读取失败：" + message);
    }
}
