/*
 * Previews the full batch of object dimensions while the user drags the reference point that
 * separates the four sides. Each accepted cursor point is fed to
 * ObjectDimensionCreationPlanner.Build as ReferencePoint. WorldDraw draws every linear item of
 * every chain as extension lines plus a dimension line, and each radius as a center-to-chord line
 * with an "R"-prefixed value. Point starts at the frame origin and holds the last accepted
 * position.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
namespace Alrato.CAD.Kit.Dimensions.Creation.Interaction;
internal sealed class ObjectCreationGeometryJig : DrawJig
{
    private const double TextWidth = 1.0, TextOblique = 0.0;
    private readonly IReadOnlyList<ObjectCreationSource> _sources; private readonly ObjectDimensionCreationOptions _options;
    private readonly double _factor,_height; private bool _sampled;
    internal ObjectCreationGeometryJig(IReadOnlyList<ObjectCreationSource> sources,ObjectDimensionCreationOptions options,double factor,double height)
    {_sources=sources;_options=options;_factor=factor;_height=height;Point=options.Frame.Origin;}
    internal CreationPoint Point { get; private set; }
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {var o=new JigPromptPointOptions("\n指定四侧分界基点 [取消(Cancel)]（Enter/Esc 取消整批）："){UserInputControls=UserInputControls.GovernedByOrthoMode|UserInputControls.NullResponseAccepted|UserInputControls.Accept3dCoordinates};o.Keywords.Add("Cancel");
     // Enter, Esc or the Cancel keyword all yield a non-OK status, which ends the drag as Cancel.
     var r=prompts.AcquirePoint(o);if(r.Status!=PromptStatus.OK)return SamplerStatus.Cancel;
     // Points within LengthTolerance of the last accepted one return NoChange after the first
     // sample, so jitter does not trigger replanning.
     var p=new CreationPoint(r.Value.X,r.Value.Y,r.Value.Z);if(_sampled&&p.DistanceTo(Point)<=_options.LengthTolerance)return SamplerStatus.NoChange;Point=p;_sampled=true;return SamplerStatus.OK;}
    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {if(!_sampled)return true;var plan=ObjectDimensionCreationPlanner.Build(_sources,_options with{ReferencePoint=new CreationPoint?(Point)},_factor);if(!plan.CanApply)return true;
     var f=_options.Frame;
     foreach(var chain in plan.Chains)foreach(var it in chain.Items){var a=f.ToLocal(it.First);var b=f.ToLocal(it.Second);var l=f.ToLocal(it.LinePoint);
      var d=new CreationVector(-Math.Sin(it.RotationRadians),Math.Cos(it.RotationRadians),0.0);
      // Each end is slid along d onto the line through LinePoint. With θ=0, a=(2,1) and l=(6,5)
      // give p1=(2,5).
      var p1=f.ToWorld(a+d*(l-a).Dot(d));var p2=f.ToWorld(b+d*(l-b).Dot(d));
      draw.Geometry.WorldLine(Native(it.First),Native(p1));draw.Geometry.WorldLine(Native(it.Second),Native(p2));draw.Geometry.WorldLine(Native(p1),Native(p2));
      Wp(it.LinePoint,it.ExpectedNativeMeasurement.ToString("G6",System.Globalization.CultureInfo.InvariantCulture));}
     // Radii are drawn as a single line from the center to the chord point, with the text at the
     // chord end.
     foreach(var radius in plan.Radii){draw.Geometry.WorldLine(Native(radius.Center),Native(radius.ChordPoint));
      Wp(radius.ChordPoint,"R "+radius.ExpectedNativeMeasurement.ToString("G6",System.Globalization.CultureInfo.InvariantCulture));}
     return true;
     // Wp is a local function that captures draw and the frame f, so every label shares the same
     // plane, X-axis alignment, height, width factor and oblique angle.
     void Wp(CreationPoint point,string value){draw.Geometry.Text(Native(point),Native(f.Normal),Native(f.XAxis),_height,TextWidth,TextOblique,value);}}
    private static Point3d Native(CreationPoint point)=>new(point.X,point.Y,point.Z);
    private static Vector3d Native(CreationVector vector)=>new(vector.X,vector.Y,vector.Z);
}
