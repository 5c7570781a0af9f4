/*
 * Registers the curve-editing commands: break at crossings, place or copy objects along a path,
 * draw perpendiculars, reset plane, project, offset, convert to polylines and unfold. Each command
 * body only gathers input through prompts and asks a service to analyze it, returning a preview,
 * or null when the user cancels. Run (with CurveToolsService) and RunPath (with CurvePathService)
 * then print the preview and ask for an explicit Apply. Only after that do they call the service's
 * Apply. Any exception thrown while prompting, analyzing or applying is caught, traced and shown
 * as a message rather than leaving the command.
 */
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Curves.Tools.Calculation;
using Alrato.CAD.Kit.Curves.Tools.Services;
using Alrato.CAD.Kit.Curves.Tools.Interaction;
using Alrato.CAD.Kit.Curves.Tools.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Trace = System.Diagnostics.Trace;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Curves.Tools.Commands;

/// <summary>
/// Holds no fields, so all state lives in the locals of each command run and nothing carries over
/// between runs.
/// </summary>
public static class CurveToolsCommand
{
    [CommandMethod("FsCadKit", "FsCadCurveBreak", CommandFlags.UsePickSet)]
    public static void Break() => Run((database, editor, service) =>
    {
        // With UsePickSet a preselected set is taken first, and an interactive selection is
        // requested only when none is available.
        PromptSelectionResult selected = editor.SelectImplied();
        if (selected.Status != PromptStatus.OK) selected = editor.GetSelection();
        using SelectionSet? selection = selected.Value;
        // A cancelled prompt or a missing set ends with null, which Run reports as a cancel.
        if (selected.Status != PromptStatus.OK || selection is null) return null;
        // Zero is accepted and means split only; a positive value is the total opening width at
        // each crossing.
        double? crossingGap = PositiveLength(editor, "\n交点处总开口宽度（沿各来源中心线，0为只打断）", allowZero: true);
        if (crossingGap is null) return null;
        // Stays 0 when the selection holds no spline or ellipse, because the tolerance prompt is
        // skipped in that case.
        double geometricTolerance = 0;
        bool hasGeneralCurve = false;
        // This scan only reads objects, so the transaction is disposed without a commit.
        using (Transaction tr = database.TransactionManager.StartTransaction())
            foreach (ObjectId id in selection.GetObjectIds())
            {
                DBObject entity = tr.GetObject(id, OpenMode.ForRead);
                // Only these two types trigger the extra tolerance prompt; every other selected
                // type is ignored by this scan.
                if (entity is Spline or Ellipse)
                    hasGeneralCurve = true;
            }
        if (hasGeneralCurve)
        {
            double? tolerance = PositiveLength(editor, "\n样条/椭圆分割结果的几何核验长度容差（图纸单位，须大于0；不作折线离散）", allowZero: false);
            if (tolerance is null) return null;
            geometricTolerance = tolerance.Value;
        }
        bool? deleteSources = SourcePolicy(editor);
        if (deleteSources is null) return null;
        // The ids are read again from the same set, which is still alive here and is disposed when
        // the lambda returns.
        return service.AnalyzeBreaks(database, selection.GetObjectIds(), crossingGap.Value,
            deleteSources.Value, geometricTolerance: geometricTolerance);
    });

    [CommandMethod("FsCadKit", "FsCadCurvePlace", CommandFlags.UsePickSet)]
    public static void Place() => RunPath((database, editor, service) =>
    {
        ObjectId path = SelectCurve(editor);
        if (path.IsNull) return null;
        // Clears the pickfirst set so the later selection prompts for source objects do not pick
        // up the preselected path again.
        editor.SetImpliedSelection(Array.Empty<ObjectId>());
        CurvePathInfo info = service.Inspect(database, path);
        // Keyword returns the default Parts on Enter and null only on cancel, so the null check
        // below is the cancel path.
        string? arrangement = Keyword(editor, "\n布置位置", "Parts",
            "Vertices", "Parts", "Spacing");
        if (arrangement is null) return null;
        double[] positions;
        if (arrangement == "Vertices")
        {
            // A periodic curve can report no vertex distances; this throws, and RunPath's catch
            // shows the message instead of placing nothing.
            if (info.VertexDistances.Count == 0)
                throw new ArgumentException("该周期曲线没有自然顶点，请使用等分或等距。");
            positions = [.. info.VertexDistances];
        }
        else if (arrangement == "Parts")
        {
            // The count is limited to the range 1 to 99999, so the calculator never receives zero
            // or a negative count.
            PromptIntegerResult parts = editor.GetInteger(
                new PromptIntegerOptions("\n等分段数")
                { LowerLimit = 1, UpperLimit = 99999 });
            if (parts.Status != PromptStatus.OK) return null;
            // The calculator receives the length, the closed flag and the count; the stations come
            // entirely from it.
            positions = [.. CurveStationCalculator.EqualParts(info.Length, info.Closed, parts.Value)];
        }
        else
        {
            double? interval = PositiveLength(editor, "\n布置间距（图纸单位）");
            if (interval is null) return null;
            // The first station defaults to Start, which PathDistance turns into 0.
            double? first = PathDistance(database, editor, service, path,
                info, "等距起算位置", "Start");
            if (first is null) return null;
            positions = [.. CurveStationCalculator.Spacing(info.Length, info.Closed, interval.Value, first.Value)];
        }
        string? target = Keyword(editor, "\n布置对象", "Points",
            "Points", "Perpendicular", "Block", "Objects");
        if (target is null) return null;
        // A curve without a plane normal falls back to the current UCS Z axis, so the results lie
        // in the user's working plane.
        Vector3d plane = info.PlaneNormal ?? editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis;
        const string markValue = "Perpendicular"; const string pointValue = "Points";
        if (target == markValue || target == pointValue)
        {
            // Points use length 0, so the length prompt appears only for Perpendicular; both kinds
            // go to AnalyzeMarks with centered true.
            double? length = target == pointValue ? 0 : PositiveLength(editor, "\n每根居中垂线长度（图纸单位）");
            if (length is null) return null;
            // Null means cancel; ObjectId.Null means each result keeps its source's layer.
            ObjectId? output = PathOutputLayer(database, editor);
            return output is null ? null : service.AnalyzeMarks(database, path, positions, length.Value, plane, output.Value,
                centered: true);
        }

        ObjectId[] sources;
        Point3d basePoint;
        if (target == "Block")
        {
            PromptEntityOptions optionsOver = new("\n选择作为布置来源的图块");
            optionsOver.SetRejectMessage("\n需要图块参照。");
            optionsOver.AddAllowedClass(typeof(BlockReference), false);
            PromptEntityResult blockResult = editor.GetEntity(optionsOver);
            if (blockResult.Status != PromptStatus.OK) return null;
            // A block placement uses exactly one source, the picked reference.
            sources = [blockResult.ObjectId];
            using Transaction trOver = database.TransactionManager.StartTransaction();
            // The block's insertion position is already in world coordinates, unlike the prompted
            // base point in the other branch.
            basePoint = ((BlockReference)trOver.GetObject(sources[0], OpenMode.ForRead)).Position;
        }
        else
        {
            PromptSelectionResult selected = editor.GetSelection();
            using SelectionSet? selection = selected.Value;
            if (selected.Status != PromptStatus.OK || selection is null) return null;
            sources = selection.GetObjectIds();
            PromptPointResult basePrompt = editor.GetPoint("\n来源对象组基点");
            if (basePrompt.Status != PromptStatus.OK) return null;
            // GetPoint returns UCS coordinates, so the point is moved to world to match the
            // geometry stored in the database.
            basePoint = basePrompt.Value.TransformBy(editor.CurrentUserCoordinateSystem);
        }
        string? alignment = Keyword(editor, "\n对象方向", "Align", "Align", "Translate");
        if (alignment is null) return null;
        Matrix3d ucs = editor.CurrentUserCoordinateSystem;
        Vector3d axis = ucs.CoordinateSystem3d.Xaxis;
        if (alignment == "Align")
        {
            PromptPointOptions axisOptions = new("\n基点参考方向上的另一点 <当前UCS X方向>")
            { BasePoint = basePoint.TransformBy(ucs.Inverse()), UseBasePoint = true, AllowNone = true };
            PromptPointResult direction = editor.GetPoint(axisOptions);
            // The picked UCS point is first converted to world, so the axis is a world vector.
            // Enter (None) keeps the UCS X axis, and any other status cancels.
            if (direction.Status == PromptStatus.OK) axis = direction.Value.TransformBy(ucs) - basePoint;
            else if (direction.Status != PromptStatus.None) return null;
        }
        ObjectId? layer = PathOutputLayer(database, editor);
        // A single placement group uses anchor 0; the copy command instead stores a located anchor
        // for each group.
        return layer is null ? null : service.AnalyzePlacement(database, path, positions,
            new CurvePathObjectGroup(sources, basePoint, 0d), axis, alignment == "Align", plane, layer.Value);
    });

    [CommandMethod("FsCadKit", "FsCadCurveCopyAlongPath", CommandFlags.UsePickSet)]
    public static void CopyAlongPath() => RunPath((database, editor, service) =>
    {
        ObjectId path = SelectCurve(editor);
        if (path.IsNull) return null;
        editor.SetImpliedSelection(Array.Empty<ObjectId>());
        CurvePathInfo info = service.Inspect(database, path);
        List<CurvePathObjectGroup> groups = [];
        // Collects groups until the user presses Enter. With no group yet, Enter falls through to
        // the cancel check below and ends the command.
        while (true)
        {
            PromptSelectionResult selected = editor.GetSelection(new PromptSelectionOptions
            { MessageForAdding = "\n选择一组路径上的对象；Enter结束分组" });
            using SelectionSet? selection = selected.Value;
            // None or Error ends collecting only after at least one group exists.
            if ((selected.Status is PromptStatus.None or PromptStatus.Error) && groups.Count > 0) break;
            if (selected.Status != PromptStatus.OK || selection is null) return null;
            ObjectId[] sources = selection.GetObjectIds();
            PromptPointResult basePrompt = editor.GetPoint("\n该组复制基点（将显示它到路径的偏离距离）");
            if (basePrompt.Status != PromptStatus.OK) return null;
            Point3d basePoint = basePrompt.Value.TransformBy(editor.CurrentUserCoordinateSystem);
            (double anchor, double distance) = service.Locate(database, path, basePoint);
            // G17 prints each double with enough digits to round-trip it exactly.
            editor.WriteMessage("\n该组锚点里程 {0:G17}，基点距路径 {1:G17}（图纸单位）。\n", anchor, distance);
            groups.Add(new CurvePathObjectGroup(sources, basePoint, anchor));
        }
        double? spacing = PositiveLength(editor, "\n每组复制间距（图纸单位）");
        if (spacing is null) return null;
        // The end position defaults to End, the full path length.
        double? end = PathDistance(database, editor, service, path, info, "复制结束位置", "End");
        if (end is null) return null;
        string? alignment = Keyword(editor, "\n复制方向", "Align", "Align", "Translate");
        if (alignment is null) return null;
        ObjectId? layer = PathOutputLayer(database, editor);
        return layer is null ? null : service.AnalyzeCopies(database, path, groups, end.Value, spacing.Value,
            alignment == "Align", info.PlaneNormal ?? editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis, layer.Value);
    });

    [CommandMethod("FsCadKit", "FsCadCurvePerpendicular", CommandFlags.UsePickSet)]
    public static void Perpendicular() => RunPath((database, editor, service) =>
    {
        ObjectId path = SelectCurve(editor);
        if (path.IsNull) return null;
        CurvePathInfo info = service.Inspect(database, path);
        double? position = PathDistance(database, editor, service, path, info, "垂线位置", "Pick");
        if (position is null) return null;
        double? length = PositiveLength(editor, "\n垂线长度（图纸单位）");
        if (length is null) return null;
        // Right reverses the normal passed to AnalyzeMarks; centered is false here, unlike the
        // placement command, which passes true.
        string? side = Keyword(editor, "\n相对路径方向及其法向的侧别", "Left", "Left", "Right");
        if (side is null) return null;
        ObjectId? layer = PathOutputLayer(database, editor);
        if (layer is null) return null;
        Vector3d normal = info.PlaneNormal ?? editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis;
        return service.AnalyzeMarks(database, path, [position.Value], length.Value,
            side == "Right" ? -normal : normal, layer.Value, centered: false);
    });

    /// <summary>
    /// Turns a keyword into a path distance: Start is 0, End the length and Middle half of it, so a
    /// length of 80 gives 40. Distance asks for a non-negative number that is not checked against
    /// the length. Pick uses the nearest point on the path. Returns null on cancel.
    /// </summary>
    private static double? PathDistance(Database database, Editor editor, CurvePathService service, ObjectId path,
        CurvePathInfo info, string caption, string defaultChoice)
    {
        string? mode = Keyword(editor, "\n" + caption, defaultChoice,
            "Start", "End", "Middle", "Pick", "Distance");
        if (mode == "Start") return 0;
        if (mode == "End") return info.Length;
        if (mode == "Middle") return info.Length / 2;
        if (mode == "Distance")
            return PositiveLength(editor, "\n沿路径里程（图纸单位）", allowZero: true);
        // Every other keyword has already returned, so reaching this with anything but Pick means
        // the prompt was cancelled.
        if (mode != "Pick") return null;
        PromptPointResult picked = editor.GetPoint("\n拾取路径位置（按最近点确定里程）");
        if (picked.Status != PromptStatus.OK) return null;
        // The picked UCS point is converted to world before Locate, matching the other callers of
        // Locate.
        var (station, distance) = service.Locate(database, path, picked.Value.TransformBy(editor.CurrentUserCoordinateSystem));
        editor.WriteMessage("\n里程 {0:G17}；拾取点距路径 {1:G17}（图纸单位）。\n", station, distance);
        return station;
    }

    /// <summary>
    /// Returns null to cancel, or ObjectId.Null for an empty or whitespace answer, meaning keep the
    /// source layers. Otherwise it returns the id of an existing layer; an unknown name throws
    /// instead of creating the layer.
    /// </summary>
    private static ObjectId? PathOutputLayer(Database database, Editor editor)
    {
        PromptResult prompt = editor.GetString(new PromptStringOptions(
            "\n结果图层 <沿用各来源图层>")
        { AllowSpaces = true });
        // None (plain Enter) is treated like an empty name rather than as a cancel.
        if (prompt.Status is not PromptStatus.OK and not PromptStatus.None) return null;
        if (string.IsNullOrWhiteSpace(prompt.StringResult)) return ObjectId.Null;
        using Transaction tr = database.TransactionManager.StartTransaction();
        LayerTable layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!layers.Has(prompt.StringResult))
            throw new ArgumentException("指定输出层不存在，请先创建。");
        return layers[prompt.StringResult];
    }

    /// <summary>
    /// Drives the path commands. A null preview means cancel, and a zero OutputCount stops before
    /// any confirmation. The path and source objects are reported as kept.
    /// </summary>
    private static void RunPath(Func<Database, Editor, CurvePathService, CurvePathPreview?> analyze)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        Editor editor = document.Editor;
        try
        {
            var service = new CurvePathService();
            CurvePathPreview? preview = analyze(document.Database, editor, service);
            if (preview is null)
            {
                editor.WriteMessage("\n已取消；图纸未修改。\n");
                return;
            }
            editor.WriteMessage("\n{0}；将创建 {1} 个实体，保留路径及来源对象。\n",
                preview.Description, preview.OutputCount);
            foreach (string note in preview.Notes) editor.WriteMessage("  {0}\n", note);
            if (preview.OutputCount == 0)
            {
                editor.WriteMessage("\n没有布置或复制位置；图纸未修改。\n");
                return;
            }
            // The default answer is Cancel, so pressing Enter at this prompt never creates
            // anything.
            string? apply = Keyword(editor, "\n确认创建", "Cancel", "Apply", "Cancel");
            if (apply != "Apply")
            {
                editor.WriteMessage("\n已取消；图纸未修改。\n");
                return;
            }
            var created = service.Apply(document.Database, preview);
            editor.WriteMessage("\n已创建 {0} 个实体，一次撤销可恢复。\n", created.Count);
        }
        catch (Exception exception)
        {
            // The full exception goes to the trace output; the user sees only its message.
            Trace.WriteLine("[FsCadCurvePath] Failed=" + exception);
            editor.WriteMessage("\n路径布置/复制未完成，本次未提交或已回滚：{0}\n", exception.Message);
        }
    }

    [CommandMethod("FsCadKit", "FsCadCurveResetPlane", CommandFlags.UsePickSet)]
    public static void ResetPlane() => Run((database, editor, service) =>
    {
        ObjectId id = SelectCurve(editor);
        if (id.IsNull) return null;
        bool? deleteSources = SourcePolicy(editor);
        // A null policy means the user cancelled the source prompt, so analysis is skipped.
        return deleteSources is null ? null : service.AnalyzeResetPlane(database, id, deleteSources.Value);
    });

    [CommandMethod("FsCadKit", "FsCadCurveProject", CommandFlags.UsePickSet)]
    public static void Project() => Run((database, editor, service) =>
    {
        ObjectId id = SelectCurve(editor);
        if (id.IsNull) return null;
        bool? deleteSources = SourcePolicy(editor);
        return deleteSources is null ? null : service.AnalyzeProjection(database, id, deleteSources.Value);
    });

    [CommandMethod("FsCadKit", "FsCadCurveOffset", CommandFlags.UsePickSet)]
    public static void Offset() => Run((database, editor, service) =>
    {
        ObjectId id = SelectCurve(editor);
        if (id.IsNull) return null;
        PromptResult distancesResult = editor.GetString(new PromptStringOptions(
            "\n各级有符号距离（图纸单位；空格/逗号分隔，小数用点，每级相对来源）")
        { AllowSpaces = true });
        if (distancesResult.Status != PromptStatus.OK) return null;
        // Splits on ASCII and full-width spaces, commas and semicolons, and parses each token with
        // the invariant culture, so the decimal separator is always a dot. A malformed token
        // throws FormatException, which Run reports.
        double[] distances = [.. distancesResult.StringResult.Split([' ', ',', ';', '，', '；'],
            StringSplitOptions.RemoveEmptyEntries).Select(value => double.Parse(
                value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture))];
        PromptResult layerResult = editor.GetString(new PromptStringOptions(
            "\n输出图层名 <来源图层>")
        { AllowSpaces = true });
        // Enter (None) is allowed and leaves an empty name, which ResolveLayer receives together
        // with ObjectId.Null.
        if (layerResult.Status is not PromptStatus.OK and not PromptStatus.None) return null;
        var (layer, normal) = ReadOffsetContext(database, editor, id, layerResult.StringResult);
        bool? deleteSources = SourcePolicy(editor);
        return deleteSources is null ? null : service.AnalyzeOffsets(database, id, distances, normal, layer, deleteSources.Value);
    });

    /// <summary>
    /// The interaction is captured by both the analysis lambda and the verify callback. Run calls
    /// the callback only after a non-null preview is confirmed, and by then the interaction has
    /// been assigned.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadCurveOffsetUi", CommandFlags.UsePickSet)]
    public static void OffsetUi()
    {
        CurveOffsetInteraction? interaction = null;
        Run((database, editor, service) =>
        {
            Document current = Application.DocumentManager.MdiActiveDocument;
            // Comparing native pointers ensures the active document is the one whose database Run
            // handed in.
            if (current is null || current.Database.UnmanagedObject != database.UnmanagedObject) return null;
            interaction = new(current);
            ObjectId id = SelectCurve(editor);
            if (id.IsNull) return null;
            interaction.Verify();
            ObjectId sourceLayer;
            using (Transaction read = database.TransactionManager.StartTransaction())
                sourceLayer = CurveToolsService.ReadCurve(database, id, read).LayerId;
            // The prompt returns the source layer as it was when prompting, through
            // sourceLayerSnapshot.
            CurveOffsetParameters? parameters = interaction.Prompt(sourceLayer, visibleOffset: false, 100, out ObjectId sourceLayerSnapshot);
            if (parameters is null) return null;
            bool policyLayer = string.IsNullOrEmpty(parameters.LayerName);
            Vector3d normal;
            using (Transaction read = database.TransactionManager.StartTransaction())
            {
                Curve source = CurveToolsService.ReadCurve(database, id, read);
                // With no layer name the result layer depends on the snapshot. If the curve's
                // layer changed while the dialog was open, the run is aborted rather than using a
                // stale id.
                if (policyLayer && source.LayerId != sourceLayerSnapshot)
                    throw new InvalidOperationException("来源曲线的图层已变化，请重新运行偏移命令。");
                normal = ReadOffsetNormal(source, interaction.Ucs);
            }
            return service.AnalyzeOffsets(database, id, parameters.Distances, normal,
                policyLayer ? ObjectId.Null : sourceLayerSnapshot, parameters.DeleteSources);
        }, () => interaction!.Verify());
    }

    private static (ObjectId Layer, Vector3d Normal) ReadOffsetContext(
        Database database, Editor editor, ObjectId id, string layerName)
    {
        using Transaction read = database.TransactionManager.StartTransaction();
        Curve source = (Curve)read.GetObject(id, OpenMode.ForRead);
        // Only lines get the UCS; for other curves the default matrix is ignored by
        // ReadOffsetNormal.
        Vector3d normal = ReadOffsetNormal(source,
            source is Line ? editor.CurrentUserCoordinateSystem : default);
        ObjectId layer = CurveOffsetInteraction.ResolveLayer(database, read, layerName, ObjectId.Null);
        return (layer, normal);
    }

    private static Vector3d ReadOffsetNormal(Curve source, Matrix3d ucs)
    {
        // A line has no single plane of its own, so the UCS Z axis serves as its offset normal.
        if (source is Line) return ucs.CoordinateSystem3d.Zaxis;
        using Plane plane = source.GetPlane();
        return plane.Normal;
    }

    [CommandMethod("FsCadKit", "FsCadSplineToPolyline", CommandFlags.UsePickSet)]
    public static void SplineToPolyline() => Run((database, editor, service) =>
    {
        ObjectId id = SelectCurve(editor);
        if (id.IsNull) return null;
        // Enter takes the default level 5; values are limited to 0 through 99.
        PromptIntegerOptions precisionOptions = new("\n样条精度等级 0—99 <5>")
        { DefaultValue = 5, UseDefaultValue = true, LowerLimit = 0, UpperLimit = 99 };
        PromptIntegerResult precision = editor.GetInteger(precisionOptions);
        if (precision.Status != PromptStatus.OK) return null;
        bool? deleteSources = SourcePolicy(editor);
        return deleteSources is null ? null : service.AnalyzeSplineConversion(
            database, id, precision.Value, deleteSources.Value);
    });

    [CommandMethod("FsCadKit", "FsCadCurveToPolyline", CommandFlags.UsePickSet)]
    public static void CurveToPolyline() => Run((database, editor, service) =>
    {
        ObjectId id = SelectCurve(editor);
        if (id.IsNull) return null;
        // Zero is refused here, since the maximum chord height must be positive.
        double? height = PositiveLength(editor, "\n最大弦高（图纸单位，须大于0）");
        if (height is null) return null;
        bool? deleteSources = SourcePolicy(editor);
        return deleteSources is null ? null : service.AnalyzeLinearConversion(
            database, id, height.Value, deleteSources.Value);
    });

    [CommandMethod("FsCadKit", "FsCadPolylineUnfold", CommandFlags.UsePickSet)]
    public static void Unfold() => Run((database, editor, service) =>
    {
        ObjectId id = SelectCurve(editor);
        if (id.IsNull) return null;
        // The UCS is read once, so the point and the direction below are converted with the same
        // matrix.
        Matrix3d ucs = editor.CurrentUserCoordinateSystem;
        PromptPointResult first = editor.GetPoint("\n展开起点");
        if (first.Status != PromptStatus.OK) return null;
        PromptPointOptions secondOptions = new("\n展开方向上的另一点")
        { BasePoint = first.Value, UseBasePoint = true };
        PromptPointResult second = editor.GetPoint(secondOptions);
        if (second.Status != PromptStatus.OK) return null;
        bool? deleteSources = SourcePolicy(editor);
        // The start point is moved to world. The direction is the UCS difference of the two
        // points, transformed as a vector, so the UCS translation is not applied to it.
        return deleteSources is null ? null : service.AnalyzeUnfold(database, id,
            first.Value.TransformBy(ucs), (second.Value - first.Value).TransformBy(ucs),
            ucs.CoordinateSystem3d.Zaxis, deleteSources.Value);
    });

    /// <summary>
    /// Drives the other commands the same way as RunPath, but the preview is disposed at the end
    /// and each result is listed before confirmation. verifyBeforeApply runs only after Apply is
    /// chosen, just before the service writes anything.
    /// </summary>
    private static void Run(Func<Database, Editor, CurveToolsService,
        CurveToolsPreview?> analyze, Action? verifyBeforeApply = null)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        Editor editor = document.Editor;
        try
        {
            var service = new CurveToolsService();
            using CurveToolsPreview? preview = analyze(document.Database, editor, service);
            if (preview is null)
            {
                editor.WriteMessage("\n已取消；图纸未修改。\n");
                return;
            }
            editor.WriteMessage("\n{0}。\n", preview.Description);
            foreach (string note in preview.Notes) editor.WriteMessage("  {0}\n", note);
            // An empty result list stops here, so neither confirmation nor Apply runs.
            if (preview.Results.Count == 0)
            {
                editor.WriteMessage("\n没有需要创建的结果；来源保持不变。\n");
                return;
            }
            // The type, G17 length, closed flag and vertex count of each result are printed; a
            // missing vertex count is shown as not applicable.
            foreach (CurveOutputSummary result in preview.Results)
                editor.WriteMessage("  结果 {0}；长度 {1}；Closed={2}；顶点 {3}。\n",
                    result.Type, result.Length.ToString("G17", System.Globalization.CultureInfo.InvariantCulture),
                    result.Closed, result.VertexCount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "不适用");
            // The summary line states whether sources will be deleted or kept, using the policy
            // stored in the preview.
            editor.WriteMessage("\n将新建 {0} 个结果，{1}；结果复制来源显示属性及原生字典/Xrecord/XData，内部引用映射到结果。\n",
                preview.Results.Count, preview.DeleteSources ? "删除来源（外部引用不会自动重定向）" : "保留来源");
            string? apply = Keyword(editor, "\n确认应用", "Cancel", "Apply", "Cancel");
            if (apply != "Apply")
            {
                editor.WriteMessage("\n已取消；图纸未修改。\n");
                return;
            }
            verifyBeforeApply?.Invoke();
            var created = service.Apply(document.Database, preview);
            editor.WriteMessage("\n已创建 {0} 个结果；一次撤销可恢复本次操作。\n", created.Count);
        }
        catch (Exception exception)
        {
            Trace.WriteLine("[FsCadCurveTools] CommandFailed=" + exception);
            editor.WriteMessage("\n曲线操作未完成，本次未提交或已回滚：{0}\n", exception.Message);
        }
    }

    /// <summary>
    /// Uses the pickfirst set only when it holds exactly one object. Otherwise it prompts for one
    /// entity derived from Curve, and ObjectId.Null signals a cancel.
    /// </summary>
    private static ObjectId SelectCurve(Editor editor)
    {
        PromptSelectionResult selected = editor.SelectImplied();
        using SelectionSet? selection = selected.Value;
        ObjectId[]? selectedIds = selected.Status == PromptStatus.OK ? selection?.GetObjectIds() : null;
        // The list pattern matches only a one-element array, so a set of two or more objects falls
        // through to the prompt.
        if (selectedIds is [ObjectId current]) return current;
        PromptEntityOptions options = new("\n选择一条原生曲线");
        options.SetRejectMessage("\n需要原生曲线。");
        options.AddAllowedClass(typeof(Curve), false);
        PromptEntityResult result = editor.GetEntity(options);
        return result.Status == PromptStatus.OK ? result.ObjectId : ObjectId.Null;
    }

    /// <summary>
    /// Negative input is never accepted, zero only with allowZero, and plain Enter is not allowed;
    /// null means the prompt was cancelled.
    /// </summary>
    private static double? PositiveLength(Editor editor, string message, bool allowZero = false)
    {
        PromptDoubleResult result = editor.GetDouble(new PromptDoubleOptions(message)
        { AllowNegative = false, AllowZero = allowZero, AllowNone = false });
        return result.Status == PromptStatus.OK ? result.Value : null;
    }

    /// <summary>
    /// Adds the keywords in the given order and marks one as the default; the default is expected
    /// to be among the choices.
    /// </summary>
    private static string? Keyword(Editor editor, string message, string defaultValue,
        params string[] choices)
    {
        PromptKeywordOptions options = new(message) { AllowNone = true };
        foreach (string choice in choices) options.Keywords.Add(choice);
        options.Keywords.Default = defaultValue;
        PromptResult result = editor.GetKeywords(options);
        // Enter (None) yields the default, OK yields the typed keyword, and any other status
        // yields null as a cancel.
        return result.Status == PromptStatus.None ? defaultValue
            : result.Status == PromptStatus.OK ? result.StringResult : null;
    }

    private static bool? SourcePolicy(Editor editor)
    {
        // Returns true only for Delete; Enter keeps the sources, and null means cancel.
        string? result = Keyword(editor, "\n来源处理（默认保留）", "Keep", "Keep", "Delete");
        return result is null ? null : result == "Delete";
    }
}
