/*
 * Runs an interactive jig that drags an axis end point from a fixed start point. Sampler reads
 * each cursor point, moves it to the start point's Z and stores it as EndPoint. WorldDraw then
 * previews a 400-unit circle at that point and a dashed line toward it, built only from WorldLine
 * segments. The shared _worldDraw flag is raised while drawing, so a sample requested mid-draw
 * returns NoChange. The jig adds no entities, and callers read EndPoint once the drag ends.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Common.Jig;
using AcGiJ = Autodesk.AutoCAD.GraphicsInterface;

namespace SoldaTor.CAD.Kit.JigItems;

public class AxisLineJig : JigBase, IDisposable
{
    private readonly string _msg;

    private Point3d _endPoint;

    /// <summary>
    /// The end point and the last mouse point both start at the start point, so nothing is drawn
    /// until the cursor moves beyond the tolerance.
    /// </summary>
    public AxisLineJig(Point3d startPoint, string msg = "\n指定轴线终点: ") : base(startPoint)
    {
        _endPoint = startPoint;
        MousePointWcsLast = startPoint;
        _msg = msg;
    }

    public Point3d EndPoint => _endPoint;

    public override void Dispose()
    {
    }

    public override IReadOnlyList<Entity> GetEntities()
    {
        return [];
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        if (_worldDraw) return SamplerStatus.NoChange;

        var options = new JigPromptPointOptions(_msg)
        {
            UseBasePoint = true,
            BasePoint = StartPoint,
            AppendKeywordsToMessage = true
        };

        var promptResult = prompts.AcquirePoint(options);
        if (promptResult.Status != PromptStatus.OK)
            return SamplerStatus.Cancel;

        var curPoint = promptResult.Value;

        // Force the endpoint onto the start point's Z.
        var endPoint = new Point3d(curPoint.X, curPoint.Y, StartPoint.Z);

        // Comparing against the last accepted point means small cursor jitter causes no redraw.
        if (endPoint.IsEqualTo(MousePointWcsLast, _tolerance))
            return SamplerStatus.NoChange;

        _endPoint = endPoint;
        MousePointWcsLast = endPoint;

        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(AcGiJ.WorldDraw draw)
    {
        _worldDraw = true;

        var distance = StartPoint.DistanceTo(_endPoint);
        // Hide the visual helpers until there is actually something to show.
        if (_endPoint.DistanceTo(StartPoint) > _tolerance.EqualPoint)
        {
            const double radius = 400;

            // The dashed line appears only once the end lies outside the circle; at a distance of
            // 300, for example, only the circle is drawn.
            if (distance > radius)
            {
                var trimmedEnd = AxisLineHelper.CalcTrimmedLineEnd(StartPoint, _endPoint);
                DrawDashedLine(draw, StartPoint, trimmedEnd);
            }

            DrawCircle(draw, _endPoint, radius);
        }

        _worldDraw = false;

        return true;
    }

    private static void DrawCircle(AcGiJ.WorldDraw draw, Point3d center, double radius)
    {
        // 36 chords of 10 degrees each approximate the circle in the plane z = center.Z.
        const int segments = 36;
        for (var i = 0; i < segments; i++)
        {
            var angle1 = 2 * Math.PI * i / segments;
            var angle2 = 2 * Math.PI * (i + 1) / segments;

            var p1 = new Point3d(
                center.X + Math.Cos(angle1) * radius,
                center.Y + Math.Sin(angle1) * radius,
                center.Z
            );
            var p2 = new Point3d(
                center.X + Math.Cos(angle2) * radius,
                center.Y + Math.Sin(angle2) * radius,
                center.Z
            );

            draw.Geometry.WorldLine(p1, p2);
        }
    }

    private static void DrawDashedLine(AcGiJ.WorldDraw draw, Point3d start, Point3d end)
    {
        const double dashLength = 100;
        const double gapLength = 50;

        var vector = (end - start).GetNormal();
        var totalLength = start.DistanceTo(end);

        // Each 150-unit period holds a 100-unit dash and a 50-unit gap, and Math.Min clips the
        // last dash: a length of 320 gives dashes over 0–100, 150–250 and 300–320, and a length of
        // 0 gives none.
        for (double d = 0; d < totalLength; d += dashLength + gapLength)
        {
            var dashStart = start + vector * d;
            var dashEnd = start + vector * Math.Min(d + dashLength, totalLength);

            draw.Geometry.WorldLine(dashStart, dashEnd);
        }
    }
}
