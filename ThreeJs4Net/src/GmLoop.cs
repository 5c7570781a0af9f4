/*
 * Base class for 2D outlines that faces are built from. It holds the ids, a winding flag, a list
 * of hole loops and an optional transform, and gives each geometry query (points, XY array,
 * curves, center) a default that subclasses override. The placement methods create the transform
 * on first use and return the loop itself, so calls can be chained. copyTo carries the shared
 * state into a clone. Segment counts travel through setDivCount and getDivCount as arrays.
 */
using AlbeDor.MathLib;
using OpenTK.Graphics.ES20;
using System.Xml.Linq;

namespace ThreeJs4Net
{
    public abstract class GmLoop : IGmPath
    {
        public GeometryMaker gm;
        public string id;
        public string baseId;
        public Vector3 _offset = new Vector3();
        public bool clockwise;
        public ListEx<GmLoop> holes = new ListEx<GmLoop>();
        /// <summary>
        /// Only looks at _offset; the offset and rotate methods below write to transform instead,
        /// so they leave this false.
        /// </summary>
        public bool hasOffset { get => _offset.X != 0 || _offset.Y != 0 || _offset.Z != 0; }
        public virtual bool isClosed { get { return true; } }
        /// <summary>
        /// Runtime class name, set once in the constructor; GmPlane compares it to "GmRect" to
        /// choose its rectangle path.
        /// </summary>
        public readonly string type;
        public bool needCalArgs = false;
        public GmTransform transform;

        public GmLoop()
        {
            this.type = this.GetType().Name;
        }

        public string getId()
        {
            return id;
        }

        /// <summary>
        /// Flips the winding flag only; the stored points are not reordered.
        /// </summary>
        public virtual GmLoop reverse()
        {
            clockwise = !clockwise;
            return this;
        }

        public virtual GmLoop clone()
        {
            return null;
        }

        public virtual Vector3 getCenter()
        {
            return new Vector3();
        }

        /// <summary>
        /// Holes are kept in insertion order, which is the order GmPlane feeds them to
        /// triangulation.
        /// </summary>
        public GmLoop hole(GmLoop loop)
        {
            holes.Push(loop);
            return this;
        }

        public GmLoop offset(double x, double y)
        {
            if (this.transform == null)
            {
                this.transform = new GmTransform();
            }
            this.transform.offset(x, y, 0);
            return this;
        }

        /// <summary>
        /// Only X and Y of v are used; the Z offset passed on is always 0.
        /// </summary>
        public GmLoop offset(Vector3 v)
        {
            if (this.transform == null)
            {
                this.transform = new GmTransform();
            }
            this.transform.offset(v.X, v.Y, 0);
            return this;
        }

        /// <summary>
        /// (x, y) is the pivot in the XY plane; angle is handed to GmTransform unchanged.
        /// </summary>
        public GmLoop rotate(double x, double y, double angle)
        {
            if (this.transform == null)
            {
                this.transform = new GmTransform();
            }
            Vector3 c = new Vector3(x, y, 0);
            this.transform.rotate(c, angle);
            return this;
        }

        public virtual ListEx<Vector3> toPoints()
        {
            return null;
        }

        public virtual ListEx<Vector3> toReducingPoints(double reducing_radius = 0)
        {
            return null;
        }

        public virtual double[] getXYArray()
        {
            
           return null;
           
        }

        /// <summary>
        /// The copy gets its own transform with the same matrix, so a later offset on either loop
        /// leaves the other in place.
        /// </summary>
        public virtual void copyTo(GmLoop newLoop)
        {
            newLoop.baseId = this.baseId;
            newLoop.clockwise = this.clockwise;
            newLoop.needCalArgs = this.needCalArgs;
            if (this.transform != null)
            {
                newLoop.transform = new GmTransform().addTransform(transform);
            }
        }

        public virtual ListEx<GmCurve> toCurves()
        {
            return null;
            
        }

        public int tmpDivCount;

        /// <summary>
        /// The base loop keeps a single segment count, so only the first entry is read; an empty
        /// array throws.
        /// </summary>
        public virtual void setDivCount(int[] divCounts)
        {
            tmpDivCount = divCounts[0];
        }

        public virtual int[] getDivCount()
        {
            return new int[] { tmpDivCount }; ;
        }

        public virtual ListEx<Vector3> toDivPoints(double divUnitLength)
        {
            return null;
        }

        public void applyTransform(ListEx<Vector3> points)
        {
            if (this.transform != null)
            {
                points = transform.applyTransform(points);
            }
        }

        public virtual bool isRevese()
        {
            return false;
        }
    }
}
