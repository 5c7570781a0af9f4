/*
 * Registers three modal AutoCAD commands that follow one flow. Each takes the pickfirst selection
 * or prompts for one, collects options, asks a service to Analyze into a preview, and prints that
 * preview. It then asks Apply/Cancel, defaulting to Cancel, and calls the service's Apply only on
 * an explicit Apply. Every exception inside the try is caught and reported on the command line.
 * The Choice and Length helpers are shared by the other two commands. The visible-offset command
 * reads its parameters either from a CurveOffsetInteraction window or from command-line prompts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Curves.Tools.Interaction;
using Alrato.CAD.Kit.Curves.Tools.Models;
using Alrato.CAD.Kit.Curves.Tools.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DatabaseCurve = Autodesk.AutoCAD.DatabaseServices.Curve;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.Tools.Commands;

/// <summary>用户批准后把闭合/自相交区域解析为复合外轮廓或遮罩。</summary>
public static class CurveContourCommand
{
    /// <summary>命令必须手动，并在生成命令被批准前停止。</summary>
    [CommandMethod("FsCadKit", "FsCadObjectOutline", CommandFlags.Modal)]
    public static void Outline()
    {
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        Editor ed = document.Editor;
        try
        {
            // Pickfirst objects are used when present; interactive selection is only a fallback.
            PromptSelectionResult implied = ed.SelectImplied();
            if (implied.Status != PromptStatus.OK)
                implied = ed.GetSelection();
            using SelectionSet? implicitSelection = implied.Value;
            // The status is re-checked because a GetSelection result may have replaced the implied
            // one.
            if (implied.Status != PromptStatus.OK || implicitSelection is null) return;

            string? outputChoice = Choice(ed, "\n生成轮廓类型", "Polyline", "Wipeout", "Polyline");
            if (outputChoice is null) return;
            string? holeChoice = Choice(ed, "\n嵌套内洞：保留洞/岛或填满内洞", "Preserve", "Fill",
                "Preserve");
            if (holeChoice is null) return;
            double? chord = Length(ed, "\n输入弦高（图纸单位，用于样条/椭圆或遮罩弧边离散）");
            if (chord is null) return;
            double? tolerance = Length(ed, "\n输入几何核验长度容差（图纸单位，不吸附/投影来源）");
            if (tolerance is null) return;
            PromptResult layer = ed.GetString(new PromptStringOptions("\n输出图层 <当前层>")
            { AllowSpaces = true });
            // None means Enter was pressed, which leaves an empty name and selects the current
            // layer below; a cancel ends the command.
            if (layer.Status is not (PromptStatus.OK or PromptStatus.None)) return;

            ObjectId targetLayer;
            // This transaction only reads the layer table, so it is disposed without Commit.
            using (Transaction resolveTransaction = document.Database.TransactionManager.StartTransaction())
            {
                string layerName = (layer.StringResult ?? string.Empty).Trim();
                var layerTable = (LayerTable)resolveTransaction.GetObject(document.Database.LayerTableId,
                    OpenMode.ForRead);
                // A named layer must already exist, because the command never creates one; the
                // exception lands in the catch below and its message is printed.
                if (layerName.Length > 0 && !layerTable.Has(layerName)) throw new System.InvalidOperationException("输出图层不存在，请先创建：" + layerName);
                targetLayer = layerName.Length == 0 ? document.Database.Clayer : layerTable[layerName];
            }

            var service = new CurveContourService();
            // Any output keyword other than Wipeout maps to Polyline, and any hole keyword other
            // than Fill maps to Preserve.
            CurveContourPreview preview = service.Analyze(document.Database, implicitSelection.GetObjectIds(),
                new CurveContourOptions(chord.Value, tolerance.Value, outputChoice == "Wipeout" ? CurveContourOutput.Wipeout : CurveContourOutput.Polyline, holeChoice == "Fill" ? CurveContourHoles.Fill : CurveContourHoles.Preserve), targetLayer, CancellationToken.None);
            ed.WriteMessage($"\n轮廓摘要：外环/岛 {preview.Loops.Count(r => !r.IsHole)}，内洞 {preview.Loops.Count(r => r.IsHole)}；净面积 {preview.Area:G17}；新建 {preview.OutputCount} 个{(outputChoice == "Wipeout" ? "遮罩（保留洞口时可能分片）" : "多段线")}。\n");
            ed.WriteMessage("\n来源平面原点 {0}，法向 {1}；弦高 {2:G17}，核验容差 {3:G17}；输出层 {4}。全部来源保留。\n",
                preview.PlaneOrigin, preview.PlaneNormal, chord.Value, tolerance.Value, preview.LayerName);
            foreach (string note in preview.Notes) ed.WriteMessage("\n注意：{0}\n", note);
            // Cancel is the default, so pressing Enter never applies the result.
            string? confirmation = Choice(ed, "\n确认生成轮廓", "Apply", "Cancel", "Cancel");
            TraceDebug($"Prompt=Confirmation; Answer={confirmation}");
            // A null answer from Escape also takes this branch.
            if (confirmation != "Apply")
            {
                ed.WriteMessage("\n已取消；图纸未修改。\n"); return;
            }
            var created = service.Apply(document.Database, preview, CancellationToken.None);
            ed.WriteMessage($"\n已创建 {created.Count} 个轮廓/遮罩，来源保留，可一次撤销。\n");
        }
        catch (System.Exception ex)
        {
            TraceDebug($"Failed={ex}");
            ed.WriteMessage("\n外轮廓未完成，本次未提交或已回滚：{0}\n", ex.Message);
        }
    }

    /// <summary>读取二选一关键字；回车取默认值，取消时返回 null。</summary>
    internal static string? Choice(Editor ed, string message, string first, string second, string fallback)
    {
        // AllowNone lets Enter produce a None status, which Choice maps to fallback.
        var options = new PromptKeywordOptions(message) { AllowNone = true };
        options.Keywords.Add(first);
        options.Keywords.Add(second);
        options.Keywords.Default = fallback;
        PromptResult result = ed.GetKeywords(options);
        TraceDebug($"Prompt=Choice; Status={result.Status}; Answer={result.StringResult}");
        // None maps to fallback, OK to the typed keyword, and any other status to null. For
        // example, Enter at the Apply/Cancel prompt with fallback Cancel returns "Cancel".
        return result.Status == PromptStatus.None ? fallback : result.Status == PromptStatus.OK ? result.StringResult : null;
    }

    /// <summary>读取正数长度；取消时返回 null。</summary>
    internal static double? Length(Editor ed, string message)
    {
        // Zero, negative values and empty input are all refused by the prompt, so a returned value
        // is strictly positive.
        PromptDoubleResult result = ed.GetDouble(new PromptDoubleOptions(message) { AllowNone = false, AllowNegative = false, AllowZero = false });
        return result.Status == PromptStatus.OK ? result.Value : null;
    }

    /// <summary>
    /// Because of the Conditional attribute, calls and their interpolated arguments are dropped
    /// from builds without DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    private static void TraceDebug(string message) => Trace.WriteLine("[FsCadCurveContour] " + message);
}

/// <summary>可视复合偏移命令。</summary>
public static class CurveVisibleOffsetCommand
{
    /// <summary>输入选择、视点、距离、图层和来源处置后执行。</summary>
    [CommandMethod("FsCadKit", "FsCadVisibleOffset", CommandFlags.Modal)]
    public static void Offset() => Run(false);


    /// <summary>通过参数窗口输入偏移参数后执行。</summary>
    [CommandMethod("FsCadKit", "FsCadVisibleOffsetUi", CommandFlags.Modal)]
    public static void OffsetUi() => Run(true);

    /// <summary>
    /// In command-line mode native is null, so every native?. call is skipped and the UCS comes
    /// from the editor.
    /// </summary>
    private static void Run(bool openWindow)
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        Editor ed = document.Editor;
        try
        {
            CurveOffsetInteraction? native = openWindow ? new CurveOffsetInteraction(document) : null;
            PromptSelectionResult implied = ed.SelectImplied();
            if (implied.Status != PromptStatus.OK)
                implied = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择可视偏移来源曲线" });
            using SelectionSet? selection = implied.Value;
            if (implied.Status != PromptStatus.OK || selection is null) return;
            ObjectId[] ids = selection.GetObjectIds();
            if (ids.Length == 0) return;
            // In window mode, native?.Verify() runs after each interactive step and again before
            // the drawing is written.
            native?.Verify();

            Point3d origin;
            // The default normal is the UCS Z axis. It is replaced by the plane normal of the
            // first selected curve that is not a Line.
            Vector3d normal = (native?.Ucs ?? ed.CurrentUserCoordinateSystem).CoordinateSystem3d.Zaxis;
            using (Transaction probe = document.Database.TransactionManager.StartTransaction())
            {
                // The origin is the start point of the first selected object. If that object is
                // not a Curve, the cast throws and the catch reports it.
                origin = ((DatabaseCurve)probe.GetObject(ids[0], OpenMode.ForRead)).StartPoint;
                foreach (ObjectId id in ids)
                {
                    if (probe.GetObject(id, OpenMode.ForRead) is DatabaseCurve candidate and not Line)
                    {
                        using Plane plane = candidate.GetPlane();
                        normal = plane.Normal;
                        break;
                    }
                }
            }
            // The normal is normalized so the projection below subtracts a true distance.
            normal = normal.GetNormal();
            var viewpoints = new List<Point3d>();
            // Up to 20 viewpoints can be picked. The first is required because AllowNone is false
            // at index 0, and later picks end on Enter.
            for (int index = 0; index < 20; index++)
            {
                PromptPointResult viewpoint = ed.GetPoint(new PromptPointOptions(
                    "\n拾取视点（按来源平面投影，仅用于可见性/方向；回车结束）")
                { AllowNone = index > 0 });
                native?.Verify();
                if (viewpoint.Status == PromptStatus.None) break;
                if (viewpoint.Status != PromptStatus.OK) return;
                // GetPoint returns UCS coordinates, which are transformed to world coordinates
                // here.
                Point3d p = viewpoint.Value.TransformBy(native?.Ucs ?? ed.CurrentUserCoordinateSystem);
                // Projects the point onto the source plane by removing its normal component. For
                // example, origin (0,0,0), normal (0,0,1) and p (3,4,5) give (3,4,0).
                viewpoints.Add(p - normal * (p - origin).DotProduct(normal));
            }

            ObjectId layer;
            CurveOffsetParameters? parameters;
            if (native != null)
            {
                parameters = native.Prompt(document.Database.Clayer, true, 100, out layer);
                if (parameters is null)
                {
                    ed.WriteMessage("\n已取消；图纸未修改。\n");
                    return;
                }
            }
            else
            {
                parameters = ReadNativeParameters(document.Database, ed, out layer);
                if (parameters is null) return;
            }

            var service = new CurveVisibleOffsetService();
            using CurveVisibleOffsetPreview preview = service.Analyze(document.Database, ids, viewpoints,
                parameters.Distances, normal, parameters.ChordHeight, parameters.VerificationTolerance, layer,
                parameters.TowardView, parameters.DeleteSources, CancellationToken.None);
            ed.WriteMessage("\n可视复合偏移：碎段{0}，九点采样可见{1}，连通链{2}，输出{3}，层{4}；来源{5}。\n",
                preview.FragmentCount, preview.VisibleCount, preview.ChainCount, preview.OutputCount, preview.LayerName,
                preview.DeleteSources ? "删除，外部引用不会重定向" : "保留");
            foreach (string note in preview.Notes) ed.WriteMessage("  {0}\n", note);
            // Cancel is the default, so only an explicit Apply writes to the drawing.
            if (CurveContourCommand.Choice(ed, "\n确认可视复合偏移", "Apply", "Cancel", "Cancel") != "Apply")
            {
                ed.WriteMessage("\n已取消；图纸未修改。\n");
                return;
            }
            native?.Verify();
            ReadOnlyCollection<ObjectId> created = service.Apply(document.Database, preview, CancellationToken.None);
            ed.WriteMessage($"\n已创建{created.Count}个偏移结果，可一次撤销。\n");
        }
        catch (System.Exception ex)
        {
            // Debug.WriteLine is also compiled only in DEBUG builds.
            Debug.WriteLine("[FsCadVisibleOffset] Failed=" + ex);
            ed.WriteMessage("\n可视偏移未完成，本次未提交或已回滚：{0}\n", ex.Message);
        }
    }

    /// <summary>无窗口时在命令行读取偏移参数；取消时返回 null。</summary>
    private static CurveOffsetParameters? ReadNativeParameters(Database database, Editor editor, out ObjectId layer)
    {
        layer = ObjectId.Null;
        PromptResult raw = editor.GetString(new PromptStringOptions("\n输入正偏移增量（图纸单位，逐级累加，空格/逗号分隔，小数点为.）") { AllowSpaces = true });
        if (raw.Status != PromptStatus.OK) return null;
        // Splits on spaces, commas and semicolons and parses with the invariant culture, so "1,
        // 2.5;3" gives [1, 2.5, 3]. A token that is not a number throws a FormatException, which
        // Run reports.
        double[] distances = raw.StringResult.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        string? side = CurveContourCommand.Choice(editor, "\n偏移侧", "Toward", "Away", "Toward");
        if (side is null) return null;
        double? chord = CurveContourCommand.Length(editor, "\n样条/椭圆离散最大弦高（图纸单位）");
        if (chord is null) return null;
        double? tolerance = CurveContourCommand.Length(editor, "\n核验长度容差（图纸单位，不授权补缝）");
        if (tolerance is null) return null;
        PromptResult outputLayer = editor.GetString(new PromptStringOptions("\n输出层名称 <当前层>") { AllowSpaces = true });
        if (outputLayer.Status is not (PromptStatus.OK or PromptStatus.None)) return null;
        // An empty name keeps the current layer. A typed name is resolved by ResolveLayer, with
        // the current layer passed as the fallback.
        string layerName = outputLayer.StringResult?.Trim() ?? string.Empty;
        layer = database.Clayer;
        if (layerName.Length > 0)
        {
            using Transaction transaction = database.TransactionManager.StartTransaction();
            layer = CurveOffsetInteraction.ResolveLayer(database, transaction, layerName, layer);
        }
        string? fate = CurveContourCommand.Choice(editor, "\n来源处置", "Keep", "Delete", "Keep");
        // Delete sets DeleteSources and Toward sets TowardView. The typed layer name is passed on
        // as entered, next to the resolved layer id.
        return fate is null ? null : new CurveOffsetParameters(distances, layerName, fate == "Delete", side == "Toward", chord.Value, tolerance.Value);
    }
}

/// <summary>非曲线平面原位归零命令。</summary>
public static class PlanarEntityResetCommand
{
    /// <summary>归零前显示计数预览。</summary>
    [CommandMethod("FsCadKit", "FsCadObjectResetPlane", CommandFlags.Modal)]
    public static void Reset()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        Editor ed = document.Editor;
        try
        {
            PromptSelectionResult implied = ed.SelectImplied();
            if (implied.Status != PromptStatus.OK)
                implied = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择要归零的非曲线平面实体" });
            using SelectionSet? selection = implied.Value;
            // The selection follows the same pickfirst-then-prompt flow as the other commands.
            if (implied.Status != PromptStatus.OK || selection is null) return;

            var service = new PlanarEntityResetService();

            using PlanarEntityResetPreview preview = service.Analyze(document.Database, selection.GetObjectIds(),
                CancellationToken.None);
            ed.WriteMessage("\n非曲线平面归零：{0} 个对象原位平移至世界Z=0；ObjectId/Handle保持，坐标型XData随原生变换。\n",
                preview.ChangeCount);
            foreach (string line in preview.Summary)
                ed.WriteMessage("  {0}\n", line);
            // When nothing needs moving, the command returns before asking for confirmation.
            if (preview.ChangeCount == 0)
            {
                ed.WriteMessage("\n对象已在Z=0；未修改图纸。\n");
                return;
            }
            if (CurveContourCommand.Choice(ed, "\n确认原位归零", "Apply", "Cancel", "Cancel") != "Apply")
            {
                ed.WriteMessage("\n已取消；图纸未修改。\n");
                return;
            }
            var transformed = service.Apply(document.Database, preview, CancellationToken.None);
            ed.WriteMessage($"\n已归零 {transformed.Count} 个对象，可一次撤销。\n");
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[FsCadObjectResetPlane] Failed=" + ex);
            ed.WriteMessage("\n非曲线归零未完成，本次未提交或已回滚：{0}\n", ex.Message);
        }
    }
}
