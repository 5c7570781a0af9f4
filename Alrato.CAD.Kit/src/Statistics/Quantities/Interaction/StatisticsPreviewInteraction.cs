/*
 * Runs three interactive AutoCAD prompts for quantity statistics: drawing a polygon range point by
 * point, previewing a computed area as colored boundaries with numbered legends until the user
 * confirms or retries, and placing each label in turn. Each prompt is a StatisticsPointJig built
 * from prompt options, a start point and a draw callback that repaints the preview as the cursor
 * moves. The caller supplies the draft and preview objects. Temporary MText created here is
 * disposed in finally blocks, whether the prompt finishes, returns early or throws.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Statistics.Quantities.Calculation;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using Alrato.CAD.Kit.Statistics.Quantities.Services;

namespace Alrato.CAD.Kit.Statistics.Quantities.Interaction;

/// <summary>工程量统计的交互式 AutoCAD 预览：绘制范围、确认范围与放置标注。</summary>
internal static class StatisticsPreviewInteraction
{
    /// <summary>
    /// Color indices: 3 (green) for added segments and boundaries, 1 (red) for deducted boundaries,
    /// 8 for the segment that would close the polygon.
    /// </summary>
    private const short AddColor = 3;
    private const short DeductColor = 1;
    private const short ClosingColor = 8;
    /// <summary>
    /// Legend height is this fraction of the boundary's bounding-box diagonal, so a diagonal of 200
    /// gives a height of 3.
    /// </summary>
    private const double LegendSizeFraction = 0.015;

    /// <summary>交互式逐点绘制多边形范围；可撤回，至少三点后可闭合。</summary>
    internal static bool DrawPolygon(Editor editor, StatisticsPolygonDraft draft, CancellationToken token, Func<bool> isCurrent)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            JigPromptPointOptions options = new(draft.Points.Count == 0 ? "\n指定范围第一点：" : "\n下一点 [完成并闭合(C)/撤回(U)]，至少三点后可回车闭合：")
                { UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.GovernedByOrthoMode };
            // Enter is accepted only once the draft can close; before that, an empty response is
            // not offered.
            if (draft.CanClose) options.UserInputControls |= UserInputControls.NullResponseAccepted;
            options.Keywords.Add("Close", "Close", "完成并闭合(C)");
            options.Keywords.Add("Undo", "Undo", "撤回(U)");
            // The rubber band starts from the last confirmed vertex. With no vertices the origin
            // is only a jig start point, because the base point is not enabled.
            Point3d startPoint = draft.Points.Count == 0 ? Point3d.Origin : StatisticsCad.Point(draft.Points[^1]);
            if (draft.Points.Count > 0) { options.UseBasePoint = true; options.BasePoint = startPoint; }

            StatisticsPointJig jig = new(options, startPoint, (draw, point) =>
            {
                // Segments takes the current cursor point and tags the segment that closes back to
                // the first vertex, which is drawn in the closing color.
                foreach ((StatisticsPoint from, StatisticsPoint to, bool closing) in draft.Segments(StatisticsCad.Snapshot(point)))
                {
                    draw.SubEntityTraits.Color = closing ? ClosingColor : AddColor;
                    draw.Geometry.WorldLine(StatisticsCad.Point(from), StatisticsCad.Point(to));
                }
            }, token, isCurrent);
            PromptStatus status = jig.Run(editor);
            // Enter and the Close keyword both try to close. If too few vertices exist, a message
            // is shown and the loop prompts again without losing points.
            if (status == PromptStatus.None || status == PromptStatus.Keyword && jig.Keyword == "Close")
            {
                if (draft.CanClose) return true;
                editor.WriteMessage("\n至少需要三个已确认的顶点。");
            }
            else if (status == PromptStatus.Keyword && jig.Keyword == "Undo") draft.Undo();
            else if (status == PromptStatus.OK) draft.Add(StatisticsCad.Snapshot(jig.Point));
            else return false;
        }
    }

    /// <summary>显示范围边界及其图例预览，等待用户确认或重新选择。</summary>
    internal static PromptStatus ConfirmArea(Database database, Editor editor, StatisticsAreaPreview preview, CancellationToken token, Func<bool> isCurrent)
    {
        QuantityRecord record = preview.Record;
        // The single record is summarized so the default area template can render its preview
        // text.
        QuantitySummary summary = QuantityRules.Summarize([record]);
        bool objectSum = record.Request.AreaMode == AreaMeasureMode.ObjectSum;
        editor.WriteMessage("\n范围预览：" + QuantityTemplate.Render(QuantityTemplate.Default(QuantityKind.Area), summary,
            record.Request.Options, "") + (objectSum ? "\n各绿色对象独立累加，包含/交叠部分分别计入。" : "\n绿色边界为加项，红色边界为扣除项；边界旁显示外环/洞/岛及序号。"));
        List<MText> legends = new();
        try
        {
            for (int i = 0; i < preview.Boundaries.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                int depth = 0;
                // Depth counts ancestors by following ParentIndex until -1, which relies on Loops
                // lining up with Boundaries by index. An outer ring has depth 0 (add), a hole in
                // it depth 1 (deduct), and an island in that hole depth 2 (add).
                for (int loop = record.Loops[i].ParentIndex; loop != -1; loop = record.Loops[loop].ParentIndex) depth++;
                Curve curve = preview.Boundaries[i];
                // This recolors the preview's own curve, not a copy.
                curve.ColorIndex = depth % 2 == 0 ? AddColor : DeductColor;
                Extents3d extents = curve.GeometricExtents;
                MText legend = new();
                legends.Add(legend);
                legend.SetDatabaseDefaults(database);
                Plane plane = curve.GetPlane();
                try
                {
                    // 文字高度按边界包围盒尺寸取比例，避免不同图纸尺度下过小或过大。
                    legend.Normal = plane.Normal;
                    // A direction perpendicular to the normal keeps the legend text in the
                    // boundary's plane.
                    legend.Direction = plane.Normal.GetPerpendicularVector();
                    legend.Location = curve.StartPoint;
                    legend.TextHeight = (extents.MaxPoint - extents.MinPoint).Length * LegendSizeFraction;
                    legend.ColorIndex = curve.ColorIndex;
                    legend.Contents = (i + 1) + (objectSum ? ":对象(+)" : depth == 0 ? ":外环(+)" : depth % 2 == 0 ? ":岛(+)" : ":洞(-)");
                }
                finally { plane.Dispose(); }
            }
            JigPromptPointOptions options = new("\n单击或回车确认范围 [重新选择(R)]：")
            { UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted };
            options.Keywords.Add("Retry", "Retry", "重新选择(R)");
            // The jig starts at the first boundary, so at least one boundary must exist. The
            // cursor point is ignored; every frame redraws all boundaries and legends.
            StatisticsPointJig jig = new(options, preview.Boundaries[0].StartPoint, (draw, _) =>
            {
                foreach (Curve boundary in preview.Boundaries) draw.Geometry.Draw(boundary);
                foreach (MText legend in legends) draw.Geometry.Draw(legend);
            }, token, isCurrent);
            // The raw status is returned so the caller can tell a confirmation (OK or Enter) from
            // the Retry keyword.
            return jig.Run(editor);
        }
        finally { foreach (MText legend in legends) legend.Dispose(); }
    }

    /// <summary>逐条指定标注位置；任一条未确认即整批取消并返回 null。</summary>
    internal static IReadOnlyList<StatisticsPoint>? PlaceLabels(Database database, Editor editor, StatisticsLabelPreview preview, CancellationToken token, Func<bool> isCurrent)
    {
        List<StatisticsPoint> points = new();
        List<MText> ghosts = new();
        try
        {
            for (int i = 0; i < preview.Texts.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                // Each label's jig starts at the previous label's confirmed position, or at the
                // origin for the first label.
                Point3d fallback = points.Count == 0 ? Point3d.Origin : StatisticsCad.Point(points[^1]);
                MText text = StatisticsLabelService.CreateText(database, preview, i, StatisticsCad.Snapshot(fallback));
                // Ghosts accumulate, so labels already placed stay visible while the next one is
                // positioned.
                ghosts.Add(text);
                JigPromptPointOptions options = new(
                    "\n指定第 " + (i + 1) + "/" + preview.Texts.Count + " 条标记位置（Esc 整批取消）：")
                    { UserInputControls = UserInputControls.Accept3dCoordinates };
                StatisticsPointJig jig = new(options, fallback, (draw, point) =>
                {
                    // The callback moves the current label to the cursor so the preview follows
                    // it.
                    text.Location = point;
                    foreach (MText ghost in ghosts) draw.Geometry.Draw(ghost);
                }, token, isCurrent);
                // Any status other than OK abandons the whole batch. The finally block still
                // disposes every ghost.
                if (jig.Run(editor) != PromptStatus.OK) return null;
                text.Location = jig.Point;
                points.Add(StatisticsCad.Snapshot(jig.Point));
            }
            StatisticsCad.Trace("labels-positions-confirmed", "count=" + points.Count);
            return points.AsReadOnly();
        }
        finally { foreach (MText ghost in ghosts) ghost.Dispose(); }
    }
}
