/*
 * Builds a path as an ordered list of child curves, using a pen-style API whose current position
 * lives in _current. MoveTo only moves the pen. LineTo appends a Line2d from the pen, and the arc
 * and ellipse calls append an Ellipse2d, first adding a joining line when the pen is not already
 * at the curve's start. Length, point sampling, the point test and the matrix and basic transforms
 * are delegated to every child curve in order.
 */
using System;
using System.Linq;
namespace AlbeDor.MathLib
{
    public class Path2d : Curve2d
    {
        /// <summary>
        /// Total of the child lengths; an empty path has length 0.
        /// </summary>
        public override double Length => Curves.Sum(c => c.Length);
        public ListEx<Curve2d> Curves { get; set; }
        /// <summary>
        /// Returns the pen object itself, not a copy, so changing it moves the pen that later
        /// LineTo and arc calls start from.
        /// </summary>
        public Vector2 CurrentPoint { get { return _current; } }
        /// <summary>
        /// Pen position shared by MoveTo, LineTo, Arc and AbsEllipse, and updated after each one.
        /// </summary>
        Vector2 _current = new Vector2();
        public Path2d()
            :base()
        {
            Type = Curve2dType.Path2d;
            Curves = new ListEx<Curve2d>();
        }

        /// <summary>
        /// With no point list the path starts empty; otherwise its segments are built through
        /// SetFromPoints.
        /// </summary>
        public Path2d(ListEx<Vector2> points = null)
            :this()
        {
            if(points != null)
            {
                this.SetFromPoints(points);
            }
        }

        /// <summary>
        /// The source must be a Path2d, or the cast yields null and s.Curves throws.
        /// </summary>
        public override void Copy(Curve2d src)
        {
            var s=src as Path2d;
            Curves = s.Curves.Clone().ToListEx();
            this.Name = s.Name;
        }
        public override Curve2d Clone()
        {
            var tmp=new Path2d();
            tmp.Copy(this);
            return tmp;
        }
        public override Curve2d Translate(Vector2 offset)
        {
            // Each child curve handles the offset itself, so the path moves as a whole.
            for (int i = 0; i < Curves.Length; i++)
            {
                Curves[i].Translate(offset);
            }
            return this;
        }

        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            for (int i = 0; i < Curves.Length; i++)
            {
                Curves[i].RotateAround(basePoint, angle);
            }
            return this;
        }

        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            for (int i = 0; i < Curves.Length; i++)
            {
                Curves[i].Mirror(axisStart, axisDir);
            }
            return this;
        }
        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir)
        {
            return this;
        }
        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle)
        {
            return this;
        }
        public override Curve2d Move(Vector2 startPoint, Vector2 endPoint)
        {
            return this;
        }
        public override Curve2d Move(Vector2 moveVector)
        {
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, double scaleFactor)
        {
            return this;
        }
        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3)
        {
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2)
        {
            return this;
        }

        public Path2d ApplyMatrix(Matrix3 matrix)
        {
            // The cast holds because ApplyMatrixCore returns this.
            return (Path2d)this.ApplyMatrixCore(matrix);
        }

        protected override Curve2d ApplyMatrixCore(Matrix3 matrix)
        {
            for(int i = 0; i < Curves.Length; i++)
            {
                // The null-conditional call skips null entries instead of throwing.
                Curves[i]?.ApplyMatrix(matrix);
            }
            return this;
        }
        public override Curve2d Reverse()
        {
            // Each piece is reversed and then the order of the pieces is reversed. Both steps are
            // needed: reversing only the order would leave every piece pointing the old way.
            Curves.ForEach(c => c.Reverse());
            Curves.Reverse();
            return this;
        }

        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {
            // Points from consecutive curves are concatenated as returned, with no merging where
            // one curve ends and the next begins.
            return Curves.SelectMany(c => c.GetPoints(div, scaleInFuture)).ToArray();
        }

        /// <summary>
        /// Returns a flat list in which each pair of entries is one segment's start and end. A line
        /// gives its two endpoints directly. Any other curve sampled into n points gives n-1
        /// segments, so 6 samples add 5 segments, which is 10 points. All points are clones the
        /// caller may change.
        /// </summary>
        public ListEx<Vector2> GetSegmentPoints(int div = 5, double scaleInFuture = 1)
        {
            var points = new ListEx<Vector2>();

            foreach (var curve in Curves)
            {
                if (curve is Line2d line)
                {
                    points.Push(line.Start.Clone(), line.End.Clone());
                    continue;
                }

                var pts = curve.GetPoints(div, scaleInFuture);

                for (int j = 0; j < pts.Length - 1; ++j)
                {
                    var pt1 = pts[j];
                    var pt2 = pts[j + 1];

                    points.Push(pt1.Clone(), pt2.Clone());
                }
            }

            return points;
        }
        
        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            // Succeeds on the first child that contains the point; an empty path returns false.
            foreach (var cur in Curves)
            {
                if (cur.IsPointOn(point, epsilon))
                {
                    return true;
                }
            }
            return false;
        }
        //创建一个线段是通过这些点的2d图形
        public void SetFromPoints(ListEx<Vector2> points)
        {
            this.MoveTo(points[0].X, points[0].Y);
            for (int i = 1, l = points.Length; i < l; i++)
            {
                this.LineTo(points[i].X, points[i].Y);
            }
        }

        public Path2d MoveTo(Vector2 p)
        {
            return MoveTo(p.X, p.Y);
        }
        public Path2d MoveTo(double x, double y)
        {
            this._current.Set(x, y);
            return this;
        }

        public Path2d LineTo(Vector2 p)
        {
            return LineTo(p.X, p.Y);
        }
        public Path2d LineTo(double x, double y)
        {
            // The start is cloned because _current is overwritten on the next line; without the
            // clone the segment's start would follow the pen.
            var curve = new Line2d(this._current.Clone(), new Vector2(x, y));
            this.Curves.Push(curve);
            this._current.Set(x, y);
            return this;
        }
        /// <summary>
        /// The center is relative to the pen; with the pen at (10,0), aX 5 and aY 0 give an
        /// absolute center of (15,0).
        /// </summary>
        public Path2d Arc(double aX, double aY, double aRadius, double aStartAngle, double aEndAngle, bool aClockwise)
        {
            var x0 = this._current.X;
            var y0 = this._current.Y;

            AbsArc(aX + x0, aY + y0, aRadius,
                aStartAngle, aEndAngle, aClockwise);
            return this;
        }

        public Path2d AbsArc(double aX, double aY, double aRadius, double aStartAngle, double aEndAngle, bool aClockwise = false)
        {
            // A circular arc is an ellipse with both radii equal and no rotation.
            AbsEllipse(aX, aY, aRadius, aRadius, aStartAngle, aEndAngle, aClockwise, 0);
            return this;
        }
        public Path2d Ellipse(double aX, double aY, double xRadius, double yRadius, double aStartAngle, double aEndAngle, bool aClockwise, double aRotation)
        {
            var x0 = this._current.X;
            var y0 = this._current.Y;

            // Like Arc, the center is offset by the pen position before the absolute version is
            // called.
            AbsEllipse(aX + x0, aY + y0, xRadius, yRadius, aStartAngle, aEndAngle, aClockwise, aRotation);
            return this;
        }

        public Path2d AbsEllipse(double aX, double aY, double xRadius, double yRadius, double aStartAngle, double aEndAngle, bool aClockwise, double aRotation = 0)
        {
            var curve = new Ellipse2d(aX, aY, xRadius, yRadius, aStartAngle, aEndAngle, aClockwise, aRotation);

            // Sampled with div 1, and index 0 and index 1 are then read as the curve's start and
            // end.
            var points = curve.GetPoints(1, 1);

            // A joining line is added only when the path already has curves and the pen is not at
            // the new curve's start; the first curve starts where it lies.
            if (this.Curves.Length > 0)
            {
                var firstPoint = points[0];
                if (!firstPoint.Equals(this._current))
                {
                    this.LineTo(firstPoint.X, firstPoint.Y);
                }
            }

            this.Curves.Push(curve);

            var lastPoint = points[1];
            // Copy is used instead of assignment so _current remains the same object that
            // CurrentPoint returns.
            this._current.Copy(lastPoint);
            return this;
        }



    }
}
