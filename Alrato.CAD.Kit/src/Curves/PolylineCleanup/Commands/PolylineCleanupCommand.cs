/*
 * Runs the polyline cleanup command. It takes the pick-first selection, or prompts for lightweight
 * polylines, then asks for a maximum deviation in drawing units and a same-direction angle
 * tolerance in degrees. Pressing Enter at either prompt keeps the defaults of 0 deviation and 1e-8
 * radians. The ids and options go to PolylineCleanupService.Execute, and the command prints the
 * counts and the reason for each rejected or undisposed object. Any exception is caught and shown
 * as a message.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Services;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Commands;

public static class PolylineCleanupCommand
{
    /// <summary>
    /// Converts the user's degrees to radians for the options, and turns the 1e-8 radian default
    /// into degrees for the prompt text.
    /// </summary>
    private const double RadiansPerDegree = Math.PI / 180d;

    [CommandMethod("FsCadKit", "FsCadPolylineClean", CommandFlags.Modal)]
    public static void Execute()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return;

        var editor = doc.Editor;
        try
        {
            // A pick-first set is used as it is, without the LWPOLYLINE filter, so other entity
            // types can reach the service; only when there is none is the filtered prompt shown.
            var selected = editor.SelectImplied();
            if (selected.Status != PromptStatus.OK)
            {
                selected = editor.GetSelection(new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                }));
            }

            TraceDebug($"[FsCadPolylineClean] Prompt=Selection; Status={selected.Status}");
            if (selected.Status != PromptStatus.OK || selected.Value is null)
            {
                editor.WriteMessage("\n已取消或没有选择可处理对象；图纸未修改。\n");
                return;
            }

            using var selectionSet = selected.Value;
            var objectIds = selectionSet.GetObjectIds();
            // With AllowNone set, Enter returns PromptStatus.None rather than OK, and further down
            // None is mapped to zero deviation.
            var deviationPrompt = new PromptDoubleOptions("\n最大允许几何偏差（图纸单位，0 为精确清理）")
            {
                DefaultValue = 0,
                UseDefaultValue = true,
                AllowZero = true,
                AllowNegative = false,
                AllowNone = true
            };
            var deviation = editor.GetDouble(deviationPrompt);
            TraceDebug($"[FsCadPolylineClean] Prompt=Deviation; Status={deviation.Status}");
            if (deviation.Status != PromptStatus.OK && deviation.Status != PromptStatus.None)
            {
                editor.WriteMessage("\n已取消；图纸未修改。\n");
                return;
            }

            // The 1e-8 radian default expressed in degrees is about 5.72957795e-7; invariant
            // culture keeps the decimal separator a dot.
            var defaultAngle = 1e-8 / RadiansPerDegree;
            // The options set no default, so Enter yields None and 1e-8 radians is used directly,
            // with no degree round trip.
            var anglePrompt = new PromptDoubleOptions(
                "\n同向共线角容差（度，小于 90）<" +
                defaultAngle.ToString("G9", System.Globalization.CultureInfo.InvariantCulture) + ">")
            {
                UseDefaultValue = false,
                AllowZero = true,
                AllowNegative = false,
                AllowNone = true
            };
            var angle = editor.GetDouble(anglePrompt);
            TraceDebug($"[FsCadPolylineClean] Prompt=Angle; Status={angle.Status}");
            if (angle.Status != PromptStatus.OK && angle.Status != PromptStatus.None)
            {
                editor.WriteMessage("\n已取消；图纸未修改。\n");
                return;
            }

            var settings = new PolylineCleanupOptions(
                deviation.Status == PromptStatus.None ? 0 : deviation.Value,
                angle.Status == PromptStatus.None ? 1e-8 : angle.Value * RadiansPerDegree);
            var result = new PolylineCleanupService().Execute(doc.Database, objectIds, settings);
            editor.WriteMessage(
                "\n多段线清理：修改 {0} 个，删除 {1} 个顶点；未变化 {2} 个，跳过 {3} 个，几何拒绝 {4} 个。\n",
                result.ChangedObjectCount,
                result.RemovedVertexCount,
                result.UnchangedObjectCount,
                result.SkippedObjectCount,
                result.RejectedObjectCount);
            // Changed, unchanged and skipped objects appear only in the counts; reasons are
            // printed only for rejected objects or those with a null disposition.
            foreach (var item in result.Objects)
                if (item.Disposition is null || item.Disposition == PolylineCleanupDisposition.Rejected)
                    editor.WriteMessage("\n对象 {0}：{1}", item.ObjectIdentifier, item.Reason);
        }
        catch (System.Exception ex)
        {
            TraceDebug($"[FsCadPolylineClean] Failed: {ex}");
            editor.WriteMessage("\n多段线清理未完成，本次修改已回滚：{0}\n", ex.Message);
        }
    }

    /// <summary>
    /// Marked Conditional on DEBUG, so calls to it and their interpolated arguments are left out of
    /// release builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void TraceDebug(string message) => System.Diagnostics.Trace.WriteLine(message);
}
