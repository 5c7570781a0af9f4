/*
 * Runs an interactive command that moves the base point of one block definition. The block comes
 * from a single preselected block reference or from a prompt, and the new base point is then
 * picked by the user. The picked point is converted to world coordinates and passed to the
 * service's Analyze, whose summary is printed as a preview. Apply runs only after that preview has
 * no rejections, is not a no-op, and the user explicitly answers Apply. Errors during selection,
 * analysis or apply end the command with a message. A failed regeneration after the change is
 * reported separately.
 */
extern alias AutoCAD;
using AcBlockReference = AutoCAD::Autodesk.AutoCAD.DatabaseServices.BlockReference;
using AcObjectId = AutoCAD::Autodesk.AutoCAD.DatabaseServices.ObjectId;
using AcOpenMode = AutoCAD::Autodesk.AutoCAD.DatabaseServices.OpenMode;
using AutoCAD::Autodesk.AutoCAD.ApplicationServices.Core;
using AutoCAD::Autodesk.AutoCAD.EditorInput;
using AutoCAD::Autodesk.AutoCAD.Geometry;
using AutoCAD::Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Blocks.BasePoint.Models;
using Alrato.CAD.Kit.Blocks.BasePoint.Services;

namespace Alrato.CAD.Kit.Blocks.BasePoint.Commands;

public static class BlockBasePointCommands
{
    /// <summary>
    /// UsePickSet lets the command read objects selected before it started, through SelectImplied.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadBlockBasePoint", CommandFlags.UsePickSet)]
    public static void Adjust()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;

        BlockBasePointResult result;
        try
        {
            var blockId = AcObjectId.Null;
            var preselection = editor.SelectImplied();
            if (preselection.Status == AutoCAD::Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                using var selected = preselection.Value;
                var objectIds = selected.GetObjectIds();
                // A preselection is used only when it holds exactly one object that opens as a
                // block reference; anything else falls back to the prompt.
                if (objectIds.Length == 1)
                {
                    // This short-lived transaction only checks the object's type and is disposed
                    // without committing.
                    using var probe = document.Database.TransactionManager.StartTransaction();
                    if (probe.GetObject(objectIds[0], AcOpenMode.ForRead) is AcBlockReference)
                        blockId = objectIds[0];
                }
            }
            if (blockId.IsNull)
            {
                var options = new PromptEntityOptions("\n选择一个普通静态块作为基点参考：");
                options.SetRejectMessage("\n请选择块引用。");
                // Passing false also accepts classes derived from BlockReference.
                options.AddAllowedClass(typeof(AcBlockReference), false);
                var selection = editor.GetEntity(options);
                if (selection.Status != AutoCAD::Autodesk.AutoCAD.EditorInput.PromptStatus.OK) { Cancel(editor); return; }
                blockId = selection.ObjectId;
            }
            var ucs = editor.CurrentUserCoordinateSystem;
            var point = editor.GetPoint("\n指定新的块基点：");
            if (point.Status != AutoCAD::Autodesk.AutoCAD.EditorInput.PromptStatus.OK) { Cancel(editor); return; }
            // GetPoint returns coordinates in the current UCS; transforming by the UCS matrix
            // gives the world coordinates passed to Analyze.
            var newWorld = point.Value.TransformBy(ucs);
            // Both tolerances come from AutoCAD's global tolerance, one for point equality and one
            // for vector equality.
            var calculationOptions = new BlockBasePointOptions(
                Tolerance.Global.EqualPoint,
                Tolerance.Global.EqualVector);
            var service = new BlockBasePointService();
            var context = service.Analyze(document.Database, blockId, newWorld, calculationOptions);
            var s = context.Summary;
            editor.WriteMessage("\n基点预览：定义 {0}，直接成员 {1}，补偿直接引用 {2}，间接影响引用 {3}，保留属性 {4}。",
                s.DefinitionName, s.DefinitionEntities, s.DirectReferences, s.IndirectReferences, s.PreservedAttributes);
            editor.WriteMessage("\n所在空间：{0}。新局部基点：({1:G17}, {2:G17}, {3:G17})。",
                string.Join("、", s.Spaces), s.LocalBasePoint.X, s.LocalBasePoint.Y, s.LocalBasePoint.Z);
            foreach (var rejection in s.Rejections) editor.WriteMessage("\n拒绝：{0}", rejection);
            // Rejections stop the command before confirmation, and an unchanged base point stops
            // it before Apply is reached.
            if (!s.CanApply) { editor.WriteMessage("\n预检未通过，未修改任何对象。"); return; }
            if (s.IsNoOp) { editor.WriteMessage("\n基点没有变化，未打开写入。"); return; }
            editor.WriteMessage("\n将调整共享定义及上述全部直接引用，包括未选和其他布局的引用；属性值与既有显示位置保持。");
            var confirm = new PromptKeywordOptions("\n执行 Apply / 取消 Cancel")
            {
                AllowNone = true
            };
            confirm.Keywords.Add("Apply");
            confirm.Keywords.Add("Cancel");
            // Enter, Esc or choosing Cancel all end without applying; only an OK answer equal to
            // Apply, ignoring case, proceeds.
            confirm.Keywords.Default = "Cancel";
            var answer = editor.GetKeywords(confirm);
            if (answer.Status != AutoCAD::Autodesk.AutoCAD.EditorInput.PromptStatus.OK ||
                !string.Equals(answer.StringResult, "Apply", StringComparison.OrdinalIgnoreCase))
            {
                Cancel(editor); return;
            }
            // Apply receives the same context that produced the printed preview.
            result = service.Apply(document.Database, context);
        }
        catch (System.Exception exception)
        {
            // This catch covers the prompts, the analysis and Apply. Returning here means result
            // is only read after Apply has returned.
            System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][BlockBasePoint] not committed: {exception}");
            editor.WriteMessage("\n基点调整未提交，整批修改已回滚：{0}", exception.Message);
            return;
        }
        editor.WriteMessage("\n基点调整完成：移动定义成员 {0}，补偿引用 {1}，保留属性 {2}。紧接执行一次 U 可恢复。",
            result.ChangedEntities, result.CompensatedReferences, result.PreservedAttributes);
        // Regeneration runs outside the first try, so a display failure is reported as a refresh
        // problem rather than as an uncommitted change.
        try { editor.Regen(); }
        catch (System.Exception exception)
        {
            System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][BlockBasePoint] committed, regen failed: {exception}");
            editor.WriteMessage("\n修改已提交，显示刷新失败，请执行 REGEN：{0}", exception.Message);
        }
    }

    private static void Cancel(Editor editor) => editor.WriteMessage("\n已取消，未修改图纸。");
}
