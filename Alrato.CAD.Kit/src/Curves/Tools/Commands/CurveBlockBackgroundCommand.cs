/*
 * Adds wipeout masks beneath the contents of a shared block definition after showing a preview and
 * asking for confirmation. The target is a single preselected object or a picked block reference.
 * The command then asks for a hole strategy, a chord height, a verification tolerance and an
 * output layer, resolves the layer, and passes everything to CurveBlockBackgroundService.Analyze
 * to build a preview. Apply writes to the drawing only after the user answers Apply, and any
 * exception is caught and reported according to whether that write had already happened.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Curves.Tools.Models;
using Alrato.CAD.Kit.Curves.Tools.Services;
using System.Diagnostics;

namespace Alrato.CAD.Kit.Curves.Tools.Commands;

public static class CurveBlockBackgroundCommand
{
    [CommandMethod("FsCadKit", "FsCadBlockBackground", CommandFlags.UsePickSet)]
    public static void Background()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        // Set only after Apply returns, so the catch block can tell a failed regeneration after
        // the write apart from a failure before anything was written.
        bool committed = false;
        try
        {
            var preselected = editor.SelectImplied();
            // Value may be null when there is no implied selection, which is why the next line
            // checks it before reading the ids.
            using var installed = preselected.Value;
            var picked = preselected.Status == PromptStatus.OK && installed is not null ? installed.GetObjectIds() : null;
            ObjectId target;
            // Exactly one preselected object becomes the target; an empty or multi-object pick set
            // falls through to the interactive prompt.
            if (picked?.Length == 1) target = picked[0];
            else
            {
                var options = new PromptEntityOptions("\n选择要添加共享定义背景的静态块参照");
                options.SetRejectMessage("\n需要普通静态块参照。");
                // With exactMatch false, classes derived from BlockReference are accepted as well.
                options.AddAllowedClass(typeof(BlockReference), exactMatch: false);
                var selected = editor.GetEntity(options);
                if (selected.Status != PromptStatus.OK) return;
                target = selected.ObjectId;
            }
            // Each helper returns null on cancel, and every such null ends the command before any
            // transaction starts.
            var holes = CurveContourCommand.Choice(editor, "\n块背景内洞策略", "Preserve", "Fill", "Preserve");
            if (holes is null) return;
            var chord = CurveContourCommand.Length(editor, "\n输入遮罩弦高（块定义单位）");
            if (chord is null) return;
            var tolerance = CurveContourCommand.Length(editor, "\n输入几何核验长度容差（块定义单位）");
            if (tolerance is null) return;
            var layerPrompt = editor.GetString(new PromptStringOptions("\n块背景输出层 <0>") { AllowSpaces = true });
            // None is the status for an empty Enter and is accepted here; it resolves to layer "0"
            // below.
            if (layerPrompt.Status != PromptStatus.OK && layerPrompt.Status != PromptStatus.None) return;
            ObjectId outputLayer;
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Null, empty or whitespace-only input falls back to layer "0".
                var name = (layerPrompt.StringResult ?? string.Empty).Trim(); if (name.Length == 0) name = "0";
                var table = (LayerTable)transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead);
                // The layer is never created here; the thrown exception is caught below and
                // reported as not committed.
                if (!table.Has(name)) throw new InvalidOperationException("输出层不存在，请先创建：" + name);
                outputLayer = table[name];
            }
            var service = new CurveBlockBackgroundService();
            // Only the exact answer "Fill" selects filled holes, and any other value preserves
            // them. The output kind is always Wipeout.
            var preview = service.Analyze(document.Database, target, new CurveContourOptions(chord.Value, tolerance.Value, CurveContourOutput.Wipeout, holes == "Fill" ? CurveContourHoles.Fill : CurveContourHoles.Preserve), outputLayer);
            // Placeholders are out of order: {4} is AffectedReferenceCount, which is printed
            // before {2}, the OutputCount.
            editor.WriteMessage(
                "\n共享块背景摘要：定义 {0}；直接参照 {1} 个；含嵌套父级受影响参照对象 {4} 个。\n新增 {2} 个遮罩，输出层 {3}，置于原内容下方。\n",
                preview.DefinitionName, preview.DirectReferenceCount, preview.OutputCount, preview.Contour.LayerName, preview.AffectedReferenceCount);
            editor.WriteMessage($"\n几何与弦高按块定义坐标/单位处理，与所选实例缩放无关；嵌套或阵列的实际显示实例数可能更多。\n");
            editor.WriteMessage("\n本次修改共享块定义，对该定义全部实例生效；原几何、元数据、参照及既有遮罩保留。内洞策略 {0}，弦高 {1:G17}，核验容差 {2:G17}。\n", holes, chord.Value, tolerance.Value);
            foreach (var note in preview.Contour.Notes) editor.WriteMessage("\n注意：{0}\n", note);
            var answer = CurveContourCommand.Choice(editor, "\n确认修改共享块定义", "Apply", "Cancel", "Cancel");
            Trace($"Prompt=Confirmation; Answer={answer}; Definition={preview.DefinitionName}; References={preview.DirectReferenceCount}");
            if (answer != "Apply") { editor.WriteMessage("\n已取消；图纸未修改。\n"); return; }
            // This is the first write to the drawing; the preview and every message above leave
            // the database untouched.
            var added = service.Apply(document.Database, preview);
            committed = true;
            editor.WriteMessage("\n已向共享定义添加 {0} 个背景遮罩，可一次撤销。\n", added.Count);
            editor.Regen();
        }
        catch (System.Exception exception)
        {
            Trace($"Failed={exception}; Committed={committed}");
            editor.WriteMessage(committed ? "\n块背景已写入，显示刷新未完成：{0}。可执行REGEN或一次撤销。\n" : "\n块背景未完成，本次未提交或已回滚：{0}\n", exception.Message);
        }
    }

    /// <summary>
    /// The Conditional attribute removes calls when DEBUG is undefined, including evaluation of
    /// their interpolated arguments.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Trace(string message) => System.Diagnostics.Trace.WriteLine("[FsCadBlockBackground] " + message);
}
