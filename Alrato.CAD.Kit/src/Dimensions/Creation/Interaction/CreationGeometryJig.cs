/*
 * Runs a point prompt that previews the planned dimensions while the cursor moves. There are two
 * modes: collecting one more measured point, or placing the dimension line. Sampler reads the
 * cursor and records the prompt status and keyword. It reports a change only when the cursor has
 * moved beyond the length tolerance. WorldDraw then rebuilds a plan, with the cursor as either a
 * tentative point or the placement, and draws the extension lines, dimension line and text for
 * each item. After the drag, callers read InputStatus, Keyword and Point.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using CreationPoint = Alrato.CAD.Kit.Dimensions.Creation.Models.CreationPoint;
using CreationVector = Alrato.CAD.Kit.Dimensions.Creation.Models.CreationVector;
using Plan = Alrato.CAD.Kit.Dimensions.Creation.Models.DimensionCreationPlan;
using Options = Alrato.CAD.Kit.Dimensions.Creation.Models.DimensionCreationOptions;
using Draft = Alrato.CAD.Kit.Dimensions.Creation.Calculation.DimensionCreationDraft;
using DimensionCreationPlanner = Alrato.CAD.Kit.Dimensions.Creation.Calculation.DimensionCreationPlanner;
namespace Alrato.CAD.Kit.Dimensions.Creation.Interaction;

internal sealed class CreationGeometryJig : DrawJig
{
    private const double TextWidth = 1, TextOblique = 0;

    private readonly CreationPoint[] _points;
    private readonly Options _options;
    /// <summary>
    /// True when the cursor places the dimension line; it selects the prompt text, the keywords and
    /// how the preview plan is built.
    /// </summary>
    private readonly bool _placement;
    private readonly double _measurementFactor;
    private readonly double _textHeight;
    /// <summary>
    /// Stays false until a sample is accepted, so nothing is drawn before the first real cursor
    /// input and the first sample skips the tolerance check.
    /// </summary>
    private bool _sampled;
    /// <summary>
    /// Starts as Cancel until Sampler copies the status of an actual prompt result.
    /// </summary>
    internal PromptStatus InputStatus { get; private set; } = PromptStatus.Cancel;

    internal CreationGeometryJig(Draft draft, bool placement, double measurementFactor,
        double textHeight)
    {
        _points = draft.Points.ToArray();
        _options = draft.Options;
        _placement = placement;
        _measurementFactor = measurementFactor;
        _textHeight = textHeight;
        // Uses the stored placement if there is one, otherwise the last draft point; the draft
        // must hold at least one point or the index from the end throws.
        Point = _options.Placement ?? _points[^1];
    }

    internal CreationPoint Point { get; private set; }
    internal string? Keyword { get; private set; }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        // The last draft point is the base point, so the cursor shows a rubber-band line from it;
        // accepting a null response lets Enter end the prompt.
        JigPromptPointOptions options = new(_placement
            ? "\n指定尺寸线放置点 [撤回(Back)/取消(Cancel)]（Enter 取消）："
            : "\n继续取点 [撤回(Back)/完成(Finish)/取消(Cancel)]（Enter 完成；Esc 取消整批）：")
        {
            UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted
                | UserInputControls.GovernedByOrthoMode,
            BasePoint = Native(_points[^1]), UseBasePoint = true
        };
        options.Keywords.Add("Back");
        // Finish is offered only while collecting points, not while placing.
        if (!_placement) options.Keywords.Add("Finish");
        options.Keywords.Add("Cancel");
        PromptPointResult result = prompts.AcquirePoint(options);
        // Status and keyword are stored before the OK check so the caller can tell Enter, Esc and
        // a keyword apart once the drag ends.
        InputStatus = result.Status; Keyword = result.StringResult;
        if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        CreationPoint sample = new(result.Value.X, result.Value.Y, result.Value.Z);
        // With a tolerance of 0.001, a move of 0.0005 returns NoChange and avoids a redraw.
        if (_sampled && sample.DistanceTo(Point) <= _options.LengthTolerance)
            return SamplerStatus.NoChange;
        Point = sample; _sampled = true;
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        if (!_sampled) return true;
        // Collecting mode appends the cursor as a tentative point; placement mode keeps the points
        // and sets Placement on a copy of the options.
        CreationPoint[] points = _placement ? _points : _points.Concat([Point]).ToArray();
        Options options = _placement ? _options with { Placement = Point } : _options;
        Plan preview = DimensionCreationPlanner.Build(points, options, _measurementFactor);
        // If the tentative plan cannot be applied, the preview falls back to the plan from the
        // unchanged draft.
        if (!preview.CanApply)
            preview = DimensionCreationPlanner.Build(_points, _options, _measurementFactor);
        foreach (var item in preview.Items)
        {
            var firstLocal = options.Frame.ToLocal(item.First);
            var secondLocal = options.Frame.ToLocal(item.Second);
            var lineLocal = options.Frame.ToLocal(item.LinePoint);
            // Unit vector perpendicular to the dimension direction in the frame's local XY; a
            // rotation of 0 gives (0,1,0).
            var normal = new CreationVector(-Math.Sin(item.RotationRadians),
                Math.Cos(item.RotationRadians), 0);
            // Projects each measured point onto the dimension line along the normal: at rotation
            // 0, first (0,0,0) and line point (5,3,0) give dot 3, so the end is (0,3,0).
            var firstEnd = options.Frame.ToWorld(firstLocal + normal * (lineLocal - firstLocal).Dot(normal));
            var secondEnd = options.Frame.ToWorld(secondLocal + normal * (lineLocal - secondLocal).Dot(normal));
            var context = draw.Geometry;
            context.WorldLine(Native(item.First), Native(firstEnd));
            context.WorldLine(Native(item.Second), Native(secondEnd));
            context.WorldLine(Native(firstEnd), Native(secondEnd));
            // Text direction in world space: the frame's X axis turned by the item's rotation
            // within the frame plane.
            var rotation = Native(options.Frame.XAxis) * Math.Cos(item.RotationRadians)
                + Native(options.Frame.YAxis) * Math.Sin(item.RotationRadians);
            // The measurement is formatted with six significant digits and invariant culture, so
            // 1234.5678 shows as "1234.57".
            context.Text(Native(item.LinePoint), Native(options.Frame.Normal), rotation, _textHeight,
                TextWidth, TextOblique, item.ExpectedNativeMeasurement.ToString(
                    "G6", global::System.Globalization.CultureInfo.InvariantCulture));
        }
        return true;
    }

    private static Autodesk.AutoCAD.Geometry.Point3d Native(CreationPoint point)
        => new(point.X, point.Y, point.Z);
    private static Autodesk.AutoCAD.Geometry.Vector3d Native(CreationVector vector)
        => new(vector.X, vector.Y, vector.Z);
}
