/*
 * Shows a live preview of a batch of crossing dimensions while the user drags a placement point.
 * Sampler reads the cursor and keeps it in Point. WorldDraw then rebuilds the plan with
 * CrossingDimensionCreationPlanner, using that point as Placement, and draws each item's extension
 * lines, dimension line and measured value. The Start–End reference line is drawn on every frame,
 * even before the first sample or when the plan cannot apply.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
namespace Alrato.CAD.Kit.Dimensions.Creation.Interaction;
internal sealed class CrossingCreationGeometryJig : DrawJig
{
    private const double TextWidth = 1.0, TextOblique = 0.0;
    private readonly IReadOnlyList<CrossingIntersection> _intersections; private readonly CrossingDimensionCreationOptions _options;
    /// <summary>
    /// _sampled stays false until the first accepted point, so the first point is never rejected as
    /// "no change" against the frame origin, and no plan is previewed until the cursor has actually
    /// moved.
    /// </summary>
    private readonly double _factor,_height; private bool _sampled;
    internal CrossingCreationGeometryJig(IReadOnlyList<CrossingIntersection> intersections,CrossingDimensionCreationOptions options,double factor,double height)
    {_intersections=intersections;_options=options;_factor=factor;_height=height;Point=options.Frame.Origin;}
    internal CreationPoint Point { get; private set; }
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {var o=new JigPromptPointOptions("\n指定分段尺寸线位置 [取消(Cancel)]（Enter/Esc 丢弃整批）："){UserInputControls=UserInputControls.GovernedByOrthoMode|UserInputControls.NullResponseAccepted|UserInputControls.Accept3dCoordinates};o.Keywords.Add("Cancel");
     // Any status other than OK ends the drag as Cancel. That includes Enter (null responses are
     // accepted), Esc and the Cancel keyword.
     var r=prompts.AcquirePoint(o);if(r.Status!=PromptStatus.OK)return SamplerStatus.Cancel;
     // A point within LengthTolerance of the last accepted one returns NoChange, so tiny cursor
     // jitter does not rebuild the plan and redraw.
     var p=new CreationPoint(r.Value.X,r.Value.Y,r.Value.Z); if(_sampled&&p.DistanceTo(Point)<=_options.LengthTolerance)return SamplerStatus.NoChange; Point=p;_sampled=true;return SamplerStatus.OK;}
    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {draw.Geometry.WorldLine(Native(_options.Start.Value),Native(_options.End.Value)); if(!_sampled)return true;
     // Each redraw plans again from the current Point. When the plan cannot apply, only the
     // reference line stays visible.
     var o=_options with{Placement=new CreationPoint?(Point)};var plan=CrossingDimensionCreationPlanner.Build(_intersections,o,_factor);var f=_options.Frame;if(!plan.CanApply)return true;
     foreach(var it in plan.Items){var a=f.ToLocal(it.First);var b=f.ToLocal(it.Second);var l=f.ToLocal(it.LinePoint);
      // d is the unit normal to the dimension direction (cos θ, sin θ). The extension lines run
      // along d.
      var d=new CreationVector(-Math.Sin(it.RotationRadians),Math.Cos(it.RotationRadians),0.0);
      // Each end is moved along d onto the line through LinePoint. For example, with θ=0,
      // d=(0,1,0), a=(0,0) and l=(5,3): (l-a)·d=3, so p1=(0,3), and b=(10,0) gives p2=(10,3).
      var p1=f.ToWorld(a+d*(l-a).Dot(d));var p2=f.ToWorld(b+d*(l-b).Dot(d));
      draw.Geometry.WorldLine(Native(it.First),Native(p1));draw.Geometry.WorldLine(Native(it.Second),Native(p2));draw.Geometry.WorldLine(Native(p1),Native(p2));
      // G6 with the invariant culture keeps at most six significant digits with a '.' decimal
      // point. For example, 1234.5678 is shown as 1234.57.
      draw.Geometry.Text(Native(it.LinePoint),Native(f.Normal),Native(f.XAxis),_height,TextWidth,TextOblique,it.ExpectedNativeMeasurement.ToString("G6",System.Globalization.CultureInfo.InvariantCulture));}
     return true;}
    private static Point3d Native(CreationPoint point)=>new(point.X,point.Y,point.Z);
    private static Vector3d Native(CreationVector value)=>new(value.X,value.Y,value.Z);
}
