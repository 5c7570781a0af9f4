/*
 * Previews one dimension for a single curve source while the user picks its placement. Arcs start
 * from and rubber-band to the source's Second point, and other kinds use Center. Each accepted
 * cursor point becomes the plan's Placement, and CurveDimensionCreationPlanner.Build decides what
 * is drawn. A linear item is drawn as extension lines plus a dimension line. Otherwise a chord
 * leader runs to a text reference point. InputStatus keeps the raw prompt status so the caller can
 * tell how the drag ended.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
namespace Alrato.CAD.Kit.Dimensions.Creation.Interaction;
internal sealed class CurveCreationGeometryJig : DrawJig
{
    private const double TextWidth = 1.0, TextOblique = 0.0;
    private readonly CurveCreationGeometry _source;
    private readonly CurveDimensionCreationOptions _options;
    private readonly double _factor,_height;
    private bool _sampled;
    /// <summary>
    /// InputStatus starts as Cancel and is overwritten by every prompt result, so it always
    /// reflects the last AcquirePoint status, including Enter or keyword input.
    /// </summary>
    internal PromptStatus InputStatus { get; private set; } = PromptStatus.Cancel;

    internal CurveCreationGeometryJig(CurveCreationGeometry source,CurveDimensionCreationOptions options,
        double factor,double textHeight)
    {
        _source=source;_options=options;_factor=factor;_height=textHeight;
        // The initial Point matches the base point used by Sampler, so the first preview origin
        // and the rubber-band anchor agree.
        Point=source.Kind==CurveCreationGeometryKind.Arc?source.Second:source.Center;
    }
    internal CreationPoint Point { get; private set; }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var o=new JigPromptPointOptions(_source.Kind==CurveCreationGeometryKind.Arc ?
            "\n指定尺寸线放置点 [取消(Cancel)]（Enter/Esc 取消）：":
            "\n指定引出方向及文字/引线参考距离 [取消(Cancel)]（Enter/Esc 取消）："){UserInputControls=
            UserInputControls.GovernedByOrthoMode|UserInputControls.NullResponseAccepted|
            UserInputControls.Accept3dCoordinates};
        // UseBasePoint makes the editor draw a rubber-band line from this anchor to the cursor
        // during the drag.
        o.BasePoint=Native(_source.Kind==CurveCreationGeometryKind.Arc ? _source.Second : _source.Center);o.UseBasePoint=true;
        o.Keywords.Add("Cancel");
        var r=prompts.AcquirePoint(o);
        InputStatus=r.Status;
        if(r.Status!=PromptStatus.OK)return SamplerStatus.Cancel;
        var p=new CreationPoint(r.Value.X,r.Value.Y,r.Value.Z);
        // Movements within LengthTolerance of the previous accepted point are reported as NoChange
        // to avoid replanning. The first sample is always accepted.
        if(_sampled&&p.DistanceTo(Point)<=_options.LengthTolerance)return SamplerStatus.NoChange;
        Point=p;_sampled=true;return SamplerStatus.OK;
    }

    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {
        // Nothing is drawn until a point has been sampled, and nothing is drawn when the plan
        // cannot apply.
        if(!_sampled)return true;
        var plan=CurveDimensionCreationPlanner.Build(_source,
            _options with{Placement=new CreationPoint?(Point)},_factor);
        if(!plan.CanApply)return true;
        CreationPoint lineOrText;
        // When the plan has a Linear item, it is drawn like an aligned or rotated dimension.
        // Otherwise the plan is treated as a leader style, so ChordPoint and TextReferencePoint
        // are assumed present.
        if(plan.Linear is DimensionCreationItem item)
        {
            var frame=_options.Frame;
            var a=frame.ToLocal(item.First);var b=frame.ToLocal(item.Second);
            var l=frame.ToLocal(item.LinePoint);
            var d=new CreationVector(-Math.Sin(item.RotationRadians),
                Math.Cos(item.RotationRadians),0.0);
            // The ends are projected along the normal d onto the line through LinePoint. With
            // θ=90°, d=(-1,0,0), so a=(0,0) and l=(4,2) give p1=(4,0).
            var p1=frame.ToWorld(a+d*(l-a).Dot(d));
            var p2=frame.ToWorld(b+d*(l-b).Dot(d));
            draw.Geometry.WorldLine(Native(item.First),Native(p1));
            draw.Geometry.WorldLine(Native(item.Second),Native(p2));
            draw.Geometry.WorldLine(Native(p1),Native(p2));
            lineOrText=item.LinePoint;
        }
        else
        {
            var chord=plan.ChordPoint!.Value;
            var text=plan.TextReferencePoint!.Value;
            // The leader starts at FarChordPoint when the plan gives one, and otherwise at the
            // source center.
            draw.Geometry.WorldLine(Native(plan.FarChordPoint ?? _source.Center),Native(chord));
            draw.Geometry.WorldLine(Native(chord),Native(text));
            lineOrText=text;
        }
        // The value is formatted with G6 and the invariant culture. It is placed at the dimension
        // line point or the text reference point, aligned with the frame's X axis in its plane.
        draw.Geometry.Text(Native(lineOrText),Native(_options.Frame.Normal),Native(_options.Frame.XAxis),
            _height,TextWidth,TextOblique,plan.ExpectedNativeMeasurement.ToString(
                "G6",System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }
    private static Point3d Native(CreationPoint point)=>new(point.X,point.Y,point.Z);
    private static Vector3d Native(CreationVector vector)=>new(vector.X,vector.Y,vector.Z);
}
