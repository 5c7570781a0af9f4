/*
 * Registers four AutoCAD commands that gather a selection, names, points and keyword choices, then
 * hand them to BlockDefinitionService. Each command asks the service for a preview, shows its
 * summary, and only then calls Apply with that same preview. On the command line, a preview that
 * will write also needs an explicit Apply keyword; in the rename window, acceptance plays that
 * role. A cancel at any prompt surfaces as OperationCanceledException. Every exception is caught
 * at the command boundary and reported as an uncommitted operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Models;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Services;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Views;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Commands;

/// <summary>
/// 块定义管理的交互外壳。写事务由无 AutoCAD UI 依赖的 <see cref="BlockDefinitionService"/> 完成；
/// 本类只读取选择、命令行输入并显示服务预览。
/// </summary>
public static class BlockDefinitionCommands
{
    /// <summary>
    /// The document, database and current space are captured once. They are checked again before
    /// and after selection, inside every preview callback and before applying, because the drawing
    /// or space can change while the modal window is open.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadBlockRenameUi", CommandFlags.UsePickSet)]
    public static void RenameWithWindow()
    {
        if (Application.DocumentManager.MdiActiveDocument is not { } document) return;
        Editor editor = document.Editor;
        try
        {
            var database = document.Database;
            ObjectId space = database.CurrentSpaceId;
            RequireSameTarget();
            var ids = Select(editor, true);
            RequireSameTarget();
            var targets = BlockDefinitionService.ReadRenameTargets(database, ids);
            var service = new BlockDefinitionService();
            BlockDefinitionPreview? preview = null;
            // The callback rereads the targets and compares them element by element with the first
            // reading, so a changed selection stops the preview. The last successful preview is
            // the one applied.
            var window = new BlockRenameWindow(targets, changes =>
            {
                RequireSameTarget();
                if (!targets.SequenceEqual(BlockDefinitionService.ReadRenameTargets(database, ids)))
                    throw new InvalidOperationException("所选块定义已发生变化，请关闭窗口并重新选择。");
                preview = service.AnalyzeRename(database, changes);
                return preview.Summary;
            });
            Alrato.UI.CAD.Windows.CadModalWindow.Show(window);
            // Closing without accepting, or accepting before any preview was built, writes
            // nothing.
            if (!window.Accepted || preview is null)
            {
                editor.WriteMessage("\n已取消，未提交修改。");
                return;
            }
            RequireSameTarget();
            ApplyAndReport(editor, database, service, preview);

            // Fails if another document became active, if the working database is no longer this
            // document's database (compared by unmanaged pointer), or if the current space
            // changed.
            void RequireSameTarget()
            {
                if (!ReferenceEquals(document, Application.DocumentManager.MdiActiveDocument)
                    || database.UnmanagedObject != HostApplicationServices.WorkingDatabase?.UnmanagedObject
                    || database.CurrentSpaceId != space)
                    throw new InvalidOperationException("图纸或当前空间已改变，请重新执行重命名。");
            }
        }
        catch (Exception ex) { Report(editor, ex); }
    }

    /// <summary>
    /// Prompts once per distinct definition name, with the current name as the default, so pressing
    /// Enter keeps it.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadBlockRename", CommandFlags.UsePickSet)]
    public static void Rename()
    {
        if (Application.DocumentManager.MdiActiveDocument is not { } document) return;
        Editor editor = document.Editor;
        try
        {
            ObjectId[] ids = Select(editor, true);
            string[] names = DefinitionNames(document.Database, ids);
            List<BlockDefinitionRename> changes = new();
            foreach (string source in names)
                changes.Add(new BlockDefinitionRename(source,
                    Name(editor, "定义 " + source + " 的新名称", source)));
            BlockDefinitionService service = new();
            BlockDefinitionPreview preview = service.AnalyzeRename(document.Database, changes);
            ConfirmAndApply(editor, document.Database, service, preview);
        }
        catch (Exception ex) { Report(editor, ex); }
    }

    /// <summary>
    /// Works on one picked reference, so the pick-first set is not used here.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadBlockCopy", CommandFlags.Modal)]
    public static void Copy()
    {
        if (Application.DocumentManager.MdiActiveDocument is not { } document) return;
        Editor editor = document.Editor;
        // The UCS is captured before prompting and used to turn picked points into world
        // coordinates.
        Matrix3d ucs = editor.CurrentUserCoordinateSystem;
        try
        {
            PromptEntityOptions entity = new("\n选择要独立复制的普通块: ");
            entity.SetRejectMessage("\n请选择普通块引用。");
            entity.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult selected = editor.GetEntity(entity);
            Require(selected.Status);
            ObjectId source = selected.ObjectId;
            // DefinitionNames enforces a top-level reference in the current space, and with a
            // single id it yields exactly one name.
            string sourceName = DefinitionNames(document.Database, [source]).Single();
            // Suggests the source name plus "_copy", for example "Door" becomes "Door_copy".
            string target = Name(editor, "新定义名称", sourceName + "_copy");
            string mode = Keyword(editor, "复制模式：新增引用或只让选中引用独立", "New",
                "New", "Independent", "Cancel");
            string nested = Keyword(editor, "嵌套定义：Deep 独立复制；Share 仍共享", "Deep",
                "Deep", "Share", "Cancel");
            DefinitionPoint point = default;
            // Only NewReference needs an insertion point; the default is passed otherwise.
            if (mode == "New") point = Point(editor, "\n指定新引用的插入点: ", ucs);
            BlockDefinitionService service = new();
            // Choosing "Cancel" has already thrown, so any other mode means
            // MakeSelectedIndependent and any other nested choice means Shared.
            BlockDefinitionPreview result = service.AnalyzeCopy(document.Database, source, target,
                point, mode == "New" ? BlockCopyMode.NewReference : BlockCopyMode.MakeSelectedIndependent,
                nested == "Deep" ? BlockNestedCopyPolicy.IndependentClosure : BlockNestedCopyPolicy.Shared);
            ConfirmAndApply(editor, document.Database, service, result);
        }
        catch (Exception ex) { Report(editor, ex); }
    }

    [CommandMethod("FsCadKit", "FsCadBlockCreate", CommandFlags.UsePickSet)]
    public static void Create()
    {
        if (Application.DocumentManager.MdiActiveDocument is not { } document) return;
        Editor editor = document.Editor;
        Matrix3d ucs = editor.CurrentUserCoordinateSystem;
        try
        {
            // Any object type is accepted, because the selection becomes the content of the new
            // definition.
            ObjectId[] ids = Select(editor, false);
            string target = Name(editor, "新块定义名称", "");
            string lead = Keyword(editor, "基点来源", "Point", "Point", "Auto", "Cancel");
            // "Auto" passes a null point, leaving the base point to the service.
            DefinitionPoint? point =
                lead == "Auto" ? null : Point(editor, "\n指定新块基点: ", ucs);
            string mode = Keyword(editor,
                "源对象处理：Keep 只建定义；Convert 删除源对象并放置引用", "Keep",
                "Keep", "Convert", "Cancel");
            BlockDefinitionService service = new();
            BlockDefinitionPreview result = service.AnalyzeCreate(document.Database, ids, target,
                mode == "Keep" ? BlockCreateMode.KeepObjects : BlockCreateMode.ConvertToReference,
                point, ucs);
            ConfirmAndApply(editor, document.Database, service, result);
        }
        catch (Exception ex) { Report(editor, ex); }
    }

    /// <summary>
    /// Prefers the pick-first set and clears it so a later command does not reuse it. Otherwise it
    /// prompts, limited to INSERT entities when only blocks are wanted. The pick-first set is
    /// returned unfiltered, so callers check object types themselves.
    /// </summary>
    private static ObjectId[] Select(Editor editor, bool onlyBlocks)
    {
        var implied = editor.SelectImplied();
        if (implied.Status == PromptStatus.OK)
        {
            editor.SetImpliedSelection(Array.Empty<ObjectId>());
            return implied.Value.GetObjectIds();
        }
        SelectionFilter? filter = onlyBlocks
            ? new SelectionFilter([new TypedValue((int)DxfCode.Start, "INSERT")])
            : null;
        PromptSelectionOptions options = new() { MessageForAdding = "\n选择当前空间对象: " };
        implied = filter is null ? editor.GetSelection(options) : editor.GetSelection(options, filter);
        Require(implied.Status);
        return implied.Value.GetObjectIds();
    }

    /// <summary>
    /// Opens each id read-only in one transaction that only reads and is not committed. Each id
    /// must be a block reference owned directly by the current space. Returns the distinct
    /// definition names, ignoring case; for example, two references to "Door" and one to "Window"
    /// give "Door" and "Window".
    /// </summary>
    private static string[] DefinitionNames(Database database, IEnumerable<ObjectId> ids)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        List<string> names = new();
        foreach (ObjectId id in ids)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference ||
                reference.OwnerId != database.CurrentSpaceId)
                throw new ArgumentException("必须选择当前空间顶层块引用。");
            names.Add(((BlockTableRecord)transaction.GetObject(reference.BlockTableRecord,
                OpenMode.ForRead)).Name);
        }
        return [.. names.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// With a suggestion, Enter (status None) returns it. Any other status except OK cancels.
    /// </summary>
    private static string Name(Editor editor, string message, string suggested)
    {
        PromptStringOptions options = new("\n" + message + ": ") { AllowSpaces = true };
        if (suggested.Length > 0) { options.DefaultValue = suggested; options.UseDefaultValue = true; }
        PromptResult result = editor.GetString(options);
        if (result.Status == PromptStatus.None && suggested.Length > 0) return suggested;
        Require(result.Status);
        return result.StringResult;
    }

    /// <summary>
    /// Enter (status None) picks the default. The "Cancel" keyword and any status other than OK
    /// both become OperationCanceledException.
    /// </summary>
    private static string Keyword(Editor editor, string message, string defaultValue,
        params string[] values)
    {
        PromptKeywordOptions options = new("\n" + message) { AllowNone = true };
        foreach (string value in values) options.Keywords.Add(value);
        options.Keywords.Default = defaultValue;
        PromptResult result = editor.GetKeywords(options);
        if (result.Status == PromptStatus.None) return defaultValue;
        Require(result.Status);
        if (result.StringResult == "Cancel") throw new OperationCanceledException();
        return result.StringResult;
    }

    /// <summary>
    /// GetPoint returns UCS coordinates, and the UCS matrix maps them to world. For example, with
    /// the UCS origin at (100,0,0), a pick at (5,0,0) becomes (105,0,0).
    /// </summary>
    private static DefinitionPoint Point(Editor editor, string message, Matrix3d ucs)
    {
        PromptPointResult result = editor.GetPoint(message);
        Require(result.Status);
        Point3d point = result.Value.TransformBy(ucs);
        return new DefinitionPoint(point.X, point.Y, point.Z);
    }

    private static void ConfirmAndApply(Editor editor, Database database,
        BlockDefinitionService service, BlockDefinitionPreview preview)
    {
        BlockDefinitionSummary summary = preview.Summary;
        foreach (BlockDefinitionNameChange change in summary.Names)
            editor.WriteMessage("\n  {0} → {1}", change.SourceName, change.TargetName);
        editor.WriteMessage("\n直接引用 {0}；间接影响 {1}；属性 {2}；源对象 {3}。\n{4}",
            summary.DirectReferences, summary.IndirectReferences, summary.Attributes,
            summary.SourceObjects, summary.Effect);
        // Only a preview that will write asks for confirmation, and its default is Cancel, so a
        // bare Enter aborts. A preview that writes nothing goes straight to Apply.
        if (summary.WillWrite &&
            Keyword(editor, "确认整次执行", "Cancel", "Apply", "Cancel") != "Apply")
            throw new OperationCanceledException();
        ApplyAndReport(editor, database, service, preview);
    }

    /// <summary>
    /// Applies exactly the preview the user saw, and result.Changed selects the completed or
    /// unchanged message.
    /// </summary>
    private static void ApplyAndReport(Editor editor, Database database,
        BlockDefinitionService service, BlockDefinitionPreview preview)
    {
        BlockDefinitionResult result = service.Apply(database, preview);
        editor.WriteMessage(result.Changed
            ? "\n块定义操作已完成；可紧接一次 U 撤销。"
            : "\n名称未变化，未写入。");
    }

    /// <summary>
    /// Treats any status other than OK as cancellation, including None. Name and Keyword handle
    /// None themselves before calling this.
    /// </summary>
    private static void Require(PromptStatus status)
    {
        if (status != PromptStatus.OK) throw new OperationCanceledException();
    }

    /// <summary>
    /// Writes the full exception to the debug output and a short message to the command line.
    /// Cancellation is shown as a plain cancel notice with no error text.
    /// </summary>
    private static void Report(Editor editor, Exception exception)
    {
        System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][DefinitionManagement] " + exception);
        editor.WriteMessage(exception is OperationCanceledException
            ? "\n已取消，未提交修改。"
            : "\n块定义操作未提交：" + exception.Message);
    }
}
