using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace SoldaTor.CAD.Common.Jig
{
    /// <summary>
    /// Base of the plug-in's draw jigs: the fixed start point, the last sampled cursor point and the
    /// entities the jig leaves behind.
    /// </summary>
    public abstract class JigBase : DrawJig, IDisposable
    {
        /// <summary>Set while WorldDraw runs, so Sampler does not move the point mid-draw.</summary>
        protected bool _worldDraw;

        /// <summary>Tolerance for "the cursor has not moved".</summary>
        protected Tolerance _tolerance = new Tolerance(1e-6, 1e-6);

        protected JigBase(Point3d startPoint)
        {
            StartPoint = startPoint;
            MousePointWcsLast = startPoint;
        }

        public Point3d StartPoint { get; }

        public Point3d MousePointWcsLast { get; protected set; }

        public abstract IReadOnlyList<Entity> GetEntities();

        public virtual void Dispose()
        {
        }
    }
}
