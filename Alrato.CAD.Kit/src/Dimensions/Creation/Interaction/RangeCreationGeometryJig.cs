/*
 * A distance-prompting jig previews range dimensions before they are created. Sampler asks for an
 * offset measured from a base point and stores it in Offset, and WorldDraw reads Offset on each
 * redraw. WorldDraw always draws the source contour segments. Once Offset is positive, it also
 * rebuilds a dimension plan with that offset and draws each planned extension line, dimension line
 * and expected measurement text.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Interaction;

/// <summary>
/// 范围标注的偏移预览：绘制源轮廓段，并按输入的偏移距离绘制计划中的
/// 尺寸界线、尺寸线和预期测量文字；仅为临时图形。
/// </summary>
internal sealed class RangeCreationGeometryJig : DrawJig
{
    private const double TextWidth = 1;
    private const double TextOblique = 0;

    private readonly IReadOnlyList<RangeDimensionContour> _contours;
    private readonly RangeDimensionCreationOptions _options;
    private readonly double _factor;
    private readonly double _height;
    private readonly CreationPoint _basePoint;

    internal double Offset { get; private set; } = double.NaN;

    internal RangeCreationGeometryJig(
        IReadOnlyList<RangeDimensionContour> contours,
        RangeDimensionCreationOptions options,
        double factor,
        double height)
    {
        _contours = contours;
        _options = options;
        _factor = factor;
        _height = height;
        // First throws if no contour contains a line segment, so callers must pass at least one
        // line. The base point is that line's midpoint, for example (0,0,0) and (10,4,0) give
        // (5,2,0).
        var firstLine = contours.SelectMany(contour => contour.Segments)
            .First(segment => segment.Kind == CurveCreationGeometryKind.Line);
        _basePoint = new CreationPoint(
            firstLine.First.X / 2 + firstLine.Second.X / 2,
            firstLine.First.Y / 2 + firstLine.Second.Y / 2,
            firstLine.First.Z / 2 + firstLine.Second.Z / 2);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptDistanceOptions(
            "\n输入偏移距离或移动鼠标预览 [取消(Cancel)]（图纸单位，Enter/Esc 取消）：")
        {
            BasePoint = Native(_basePoint),
            UseBasePoint = true,
            UserInputControls = UserInputControls.NullResponseAccepted |
                                UserInputControls.NoZeroResponseAccepted |
                                UserInputControls.NoNegativeResponseAccepted |
                                UserInputControls.Accept3dCoordinates
        };
        options.Keywords.Add("Cancel");
        var result = prompts.AcquireDistance(options);
        // A null response, Esc or the Cancel keyword all give a non-OK status, which ends the jig.
        if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        // Offset starts as NaN, so the first sample always updates. After that, a change within
        // tolerance is ignored to avoid redraws, for example 5.0 to 5.0004 with tolerance 0.001.
        if (CreationPoint.Finite(Offset) &&
            Math.Abs(result.Value - Offset) <= _options.LengthTolerance)
            return SamplerStatus.NoChange;
        Offset = result.Value;
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        var frame = _options.Frame;
        foreach (var segment in _contours.SelectMany(contour => contour.Segments))
        {
            if (segment.Kind == CurveCreationGeometryKind.Line)
                draw.Geometry.WorldLine(Native(segment.First), Native(segment.Second));
            else
            {
                // A negative sweep flips the normal, so the arc can be drawn with a positive
                // angle. Dividing by the radius makes the start vector a unit vector.
                var normal = frame.Normal * Math.Sign(segment.SweepRadians);
                draw.Geometry.CircularArc(
                    Native(segment.Center),
                    segment.Radius,
                    Native(normal),
                    Native((segment.First - segment.Center) * (1 / segment.Radius)),
                    Math.Abs(segment.SweepRadians),
                    ArcType.ArcSimple);
            }
        }

        // Without a valid offset, only the contours are shown.
        if (!CreationPoint.Finite(Offset) || Offset <= 0) return true;
        var plan = RangeDimensionCreationPlanner.Build(
            _contours, _options with { Offset = Offset }, _factor);
        if (!plan.CanApply) return true;
        foreach (var item in plan.Items)
        {
            var dimension = item.Dimension;
            var firstLocal = frame.ToLocal(dimension.First);
            var secondLocal = frame.ToLocal(dimension.Second);
            var lineLocal = frame.ToLocal(dimension.LinePoint);
            // This is the in-plane unit normal to the dimension direction (cos θ, sin θ). At θ = 0
            // it is (0,1,0).
            var normalLocal = new CreationVector(
                -Math.Sin(dimension.RotationRadians),
                Math.Cos(dimension.RotationRadians),
                0);
            // Each hook projects its point along the normal onto the dimension line. For example,
            // first (0,0) and line point (5,3) at θ = 0 give the hook (0,3).
            var firstHook = frame.ToWorld(firstLocal +
                normalLocal * (lineLocal - firstLocal).Dot(normalLocal));
            var secondHook = frame.ToWorld(secondLocal +
                normalLocal * (lineLocal - secondLocal).Dot(normalLocal));
            draw.Geometry.WorldLine(Native(dimension.First), Native(firstHook));
            draw.Geometry.WorldLine(Native(dimension.Second), Native(secondHook));
            draw.Geometry.WorldLine(Native(firstHook), Native(secondHook));
            // The text sits at LinePoint along the frame X axis, regardless of rotation. G6 with
            // invariant culture turns 1234.5678 into "1234.57".
            draw.Geometry.Text(
                Native(dimension.LinePoint),
                Native(frame.Normal),
                Native(frame.XAxis),
                _height,
                TextWidth,
                TextOblique,
                dimension.ExpectedNativeMeasurement.ToString(
                    "G6", System.Globalization.CultureInfo.InvariantCulture));
        }
        return true;
    }

    /// <summary>
    /// These helpers copy coordinates component by component into AutoCAD geometry types.
    /// </summary>
    private static Point3d Native(CreationPoint point)
        => new(point.X, point.Y, point.Z);

    private static Vector3d Native(CreationVector value)
        => new(value.X, value.Y, value.Z);
}
