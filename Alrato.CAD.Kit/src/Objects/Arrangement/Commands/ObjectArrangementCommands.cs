/*
 * AutoCAD commands in the FsCadKit group that align, array or divide-copy the selected objects.
 * Each command body runs inside Run, which takes the active document and writes any exception to
 * the command line instead of letting it escape. Every command follows the same flow: use the
 * pickfirst set or a new selection, prompt for points (converted from UCS to WCS) and for counts,
 * have a service prepare a plan, print a text summary, show a transient graphic preview, and apply
 * the plan only when the user picks the Apply keyword. The preview is disposed before the service
 * writes to the database.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Objects.Arrangement.Interaction;
using Alrato.CAD.Kit.Objects.Arrangement.Models;
using Alrato.CAD.Kit.Objects.Arrangement.Services;

namespace Alrato.CAD.Kit.Objects.Arrangement.Commands;

public static class ObjectArrangementCommands
{
    /// <summary>
    /// Limits how many per-object displacement lines Align prints; any further moves are only
    /// counted.
    /// </summary>
    private const int MaximumMoveSummaries = 20;

    [CommandMethod("FsCadKit", "FsCadObjectAlign", CommandFlags.UsePickSet)]
    public static void Align() => Run((db, ed) =>
    {
        var ids = Select(ed);
        if (ids is null) return;

        var keywords = new PromptKeywordOptions("\n对齐位置") { AllowNone = true };
        keywords.Keywords.Add("Near", "Near", "近边(Near)");
        keywords.Keywords.Add("Far", "Far", "远边(Far)");
        keywords.Keywords.Add("Center", "Center", "包围框中心(Center)");
        keywords.Keywords.Default = "Near";
        var alignResult = ed.GetKeywords(keywords);
        // Escape or any other status ends the command, while Enter (None) falls through to the
        // Near default.
        if (alignResult.Status is not (PromptStatus.OK or PromptStatus.None)) return;

        // The keyword global names match the ObjectAlignmentMode member names, which is what lets
        // Enum.Parse map them directly.
        ObjectAlignmentMode mode = alignResult.Status == PromptStatus.None
            ? ObjectAlignmentMode.Near
            : (ObjectAlignmentMode)Enum.Parse(typeof(ObjectAlignmentMode), alignResult.StringResult);

        // GetPoint returns UCS coordinates, so each point is transformed by this matrix into WCS
        // before it reaches the service.
        var ucs = ed.CurrentUserCoordinateSystem;
        var first = ed.GetPoint("\n对齐基线第一点: ");
        if (first.Status != PromptStatus.OK) return;
        var second = ed.GetPoint(new PromptPointOptions("\n对齐基线第二点: ")
        { BasePoint = first.Value, UseBasePoint = true });
        if (second.Status != PromptStatus.OK) return;

        var service = new ObjectAlignmentService();
        var preview = service.Prepare(
            db,
            ids,
            first.Value.TransformBy(ucs),
            second.Value.TransformBy(ucs),
            ucs.CoordinateSystem3d.Zaxis,
            new ObjectAlignmentOptions(mode, 1e-8));
        foreach (string skipped in preview.Skipped)
            ed.WriteMessage($"\n跳过：{skipped}");
        // Objects with a zero displacement are already aligned; they are left out of the summary,
        // the preview and the confirmation.
        ObjectAlignmentMove[] movedOnly = [..preview.Changes.Where(change => change.Displacement.Length != 0)];
        foreach (var change in movedOnly.Take(MaximumMoveSummaries))
            ed.WriteMessage($"\n对象 {change.ObjectId.Handle}：WCS 位移 {change.Displacement}");
        if (movedOnly.Length > MaximumMoveSummaries)
            ed.WriteMessage($"\n位移摘要仅列前 {MaximumMoveSummaries} 个移动对象；完整移动数量为 {movedOnly.Length}。");
        ed.WriteMessage(
            $"\n将原位移动 {movedOnly.Length} 个对象，跳过 {preview.Skipped.Count}；保留身份、方向、样式、沿线位置和距当前 UCS 平面的深度。");
        // A WCS Z component beyond tolerance can only come from a tilted UCS, because Align shifts
        // along the UCS Y direction.
        if (movedOnly.Any(change => Math.Abs(change.Displacement.Z) > preview.Options.PositionTolerance))
            ed.WriteMessage("\n当前 UCS 倾斜，本次平移会改变 WCS Z；保持的是距 UCS 平面的深度。");
        if (mode == ObjectAlignmentMode.Far) ed.WriteMessage("\n远边按当前状态逐对象判定，可能越线；再次执行会重新判边。");
        // With nothing to move, the command returns before any preview or confirmation prompt.
        if (movedOnly.Length == 0) return;

        var graphic = new ArrangementGraphicPreview(
            db,
            movedOnly.Select(m => (m.ObjectId, Matrix3d.Displacement(m.Displacement))),
            first.Value.TransformBy(ucs),
            (second.Value - first.Value).TransformBy(ucs).GetNormal());
        // The using block erases the preview when the user cancels. The explicit Dispose before
        // Apply clears the transients before the database changes, and the later using Dispose
        // does nothing because Dispose guards on _disposed.
        using (graphic)
        {
            PreviewNotice(ed, graphic, movedOnly.Length);
            if (!Confirm(ed)) return;
            graphic.Dispose();
            var result = service.Apply(db, preview);
            ed.WriteMessage($"\n已移动 {result.Count} 个对象；可一次撤销。\n");
        }
    });

    [CommandMethod("FsCadKit", "FsCadObjectArray", CommandFlags.UsePickSet)]
    public static void Array() => Copy(divide: false);

    [CommandMethod("FsCadKit", "FsCadObjectDivideCopy", CommandFlags.UsePickSet)]
    public static void DivideCopy() => Copy(divide: true);

    private static void Copy(bool divide) => Run((db, ed) =>
    {
        var ids = Select(ed);
        if (ids is null) return;
        var ucs = ed.CurrentUserCoordinateSystem;

        var a = ed.GetPoint("\n整组复制基点: ");
        if (a.Status != PromptStatus.OK) return;
        var b = ed.GetPoint(new PromptPointOptions(divide ? "\n等分终点: " : "\n第一份副本的目标基点: ")
        { BasePoint = a.Value, UseBasePoint = true });
        if (b.Status != PromptStatus.OK) return;

        // Divide counts the original group, so its minimum is 2 and its default 3. Array counts
        // only new copies, with a minimum and default of 1.
        var count = ed.GetInteger(new PromptIntegerOptions(divide
            ? "\n包含原组的总份数 <3>: "
            : "\n新增份数（不含原组）<1>: ")
        { LowerLimit = divide ? 2 : 1, UpperLimit = 100001, UseDefaultValue = true, DefaultValue = divide ? 3 : 1 });
        if (count.Status != PromptStatus.OK) return;

        var service = new ObjectCopyService();
        Point3d start = a.Value.TransformBy(ucs), end = b.Value.TransformBy(ucs);
        // Divide treats end as the final copy's position, while Array uses end - start as the step
        // between adjacent copies.
        var preview = divide
            ? service.PrepareDivide(db, ids, start, end, count.Value)
            : service.PrepareArray(db, ids, end - start, count.Value);
        ed.WriteMessage($"\n{preview.Description}。每份 {preview.Sources.Count} 个来源，共新增 {preview.CreatedCount} 个顶层实体；原组不变，组内位置及数据映射保持。");
        // Index 0 is the offset of the first copy, which is also the spacing between adjacent
        // copies, and ^1 is the offset of the last copy.
        var firstDisplacement = preview.Displacements[0];
        var lastDisplacement = preview.Displacements[^1];
        ed.WriteMessage($"\n基点 WCS {start}；{(divide ? "末份" : "首份")}目标基点 WCS {end}。");
        ed.WriteMessage($"\n每相邻两份的 WCS 位移 {new Vector3d(firstDisplacement.X, firstDisplacement.Y, firstDisplacement.Z)}；末份相对原组的 WCS 位移 {new Vector3d(lastDisplacement.X, lastDisplacement.Y, lastDisplacement.Z)}。");
        // Every source is drawn at every displacement; the preview itself stops after
        // MaximumDetailedEntities items.
        var graphic = new ArrangementGraphicPreview(db, preview.Displacements.SelectMany(
            d => preview.Sources.Select(id => (id, Matrix3d.Displacement(new Vector3d(d.X, d.Y, d.Z))))));
        using (graphic)
        {
            PreviewNotice(ed, graphic, preview.CreatedCount);
            if (!Confirm(ed)) return;
            graphic.Dispose();
            var result = service.Apply(db, preview);
            ed.WriteMessage($"\n已新增 {result.Copies.Count} 份，共 {preview.CreatedCount} 个顶层实体；可一次撤销。\n");
        }
    });

    /// <summary>
    /// Uses the pickfirst set if there is one and otherwise prompts for a selection; it returns
    /// null on cancel. The implied selection is cleared after the IDs are read, and the
    /// SelectionSet is disposed by the using.
    /// </summary>
    private static ObjectId[]? Select(Editor editor)
    {
        var result = editor.SelectImplied();
        if (result.Status != PromptStatus.OK) result = editor.GetSelection();
        using var selection = result.Value;
        if (result.Status != PromptStatus.OK || selection is null) return null;
        var ids = selection.GetObjectIds();
        editor.SetImpliedSelection(System.Array.Empty<ObjectId>());
        return ids;
    }

    /// <summary>
    /// The default is Cancel, so Enter, Escape or any status other than an explicit Apply returns
    /// false.
    /// </summary>
    private static bool Confirm(Editor editor)
    {
        var options = new PromptKeywordOptions("\n应用全部计划") { AllowNone = true };
        options.Keywords.Add("Apply", "Apply", "执行(Apply)");
        options.Keywords.Add("Cancel", "Cancel", "取消(Cancel)");
        options.Keywords.Default = "Cancel";
        var result = editor.GetKeywords(options);
        return result.Status == PromptStatus.OK && result.StringResult == "Apply";
    }

    /// <summary>
    /// Warns when the plan exceeds the preview cap, and when any transient failed to register
    /// (Visible false), since the picture is then incomplete.
    /// </summary>
    private static void PreviewNotice(Editor ed, ArrangementGraphicPreview graphic, int total)
    {
        if (total > ArrangementGraphicPreview.MaximumDetailedEntities)
            ed.WriteMessage($"\n图形仅预览前 {ArrangementGraphicPreview.MaximumDetailedEntities} 个顶层结果，完整执行数量为 {total}；确认会应用全部计划。");
        if (!graphic.Visible) ed.WriteMessage("\n本次图形预览未完整显示，请核对上方数量、坐标与位移摘要。");
    }

    private static void Run(Action<Database, Editor> action)
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        try { action(document.Database, document.Editor); }
        catch (System.Exception ex)
        {
            // Cancellations arrive here as exceptions too; each one is traced in full and only its
            // message is shown to the user.
            ArrangementCad.Trace("Stage=FailedOrCancelled; " + ex);
            document.Editor.WriteMessage($"\n对象排列：{ex.Message}\n");
        }
    }
}
