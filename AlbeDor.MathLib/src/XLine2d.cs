/*
 * Represents an unbounded 2D line as an origin and a direction. ApplyMatrix, Translate,
 * RotateAround and Mirror change it in place and return the same instance. IsPointOn tests a point
 * against the line through Origin and Origin + Direction. SnapPoint offers origin,
 * perpendicular-foot and nearest-point snaps and keeps the one closest to the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AlbeDor.MathLib
{
    public class XLine2d : Curve2d
    {
        /// <summary>
        /// The constructor keeps the caller's vectors themselves, while Set and Copy write values
        /// into the existing ones; Direction need not be unit length.
        /// </summary>
        public Vector2 Origin;
        public Vector2 Direction;

        public override double Length => double.PositiveInfinity;

        /// <summary>
        /// Constructor for XLine2d.
        /// </summary>
        /// <param name="origin">The origin point of the line.</param>
        /// <param name="direction">The direction of the line.</param>
        public XLine2d(Vector2 origin=null, Vector2 direction = null)
        {
            if (origin==null) {
                origin= new Vector2();
			}
            if (direction == null) {
                // With no arguments the line is the vertical one through the zero point.
                direction = new Vector2(0,1);
			}

            Origin = origin;
            Direction= direction;
            Type = Curve2dType.XLine2d;
        }

        public XLine2d Set(Vector2 origin,Vector2 direction)
        {
            this.Origin.Copy(origin);
            this.Direction.Copy(direction);
            return this;
        }

        public override Curve2d Clone()
        {
            XLine2d line = new XLine2d();
            line.Copy(this);
            return line;
        }

        public override void Copy(Curve2d src)
        {
            var srcLine = src as XLine2d;
            this.Origin.Copy(srcLine.Origin);
            this.Direction.Copy(srcLine.Direction);
        }

        public override Curve2d ApplyMatrix(Matrix3 matrix)
        {
            var tempD = Origin.Clone();
            this.Origin.ApplyMatrix3(matrix);
            // Direction is carried by mapping the point 100 directions along from the old origin
            // and subtracting the new origin, so any translation in the matrix cancels out.
            // Example: a shift by (5, 0) with direction (0, 1) maps (0, 0) and (0, 100) to (5, 0)
            // and (5, 100), leaving (0, 1).
            this.Direction = ((tempD + this.Direction * 100).ApplyMatrix3(matrix) - this.Origin).Normalize();
            return this;
		}

        public override Curve2d Translate(Vector2 offset)
        {
            this.Origin.Add(offset);
            return this;
        }

        /// <summary>
        /// Direction is rotated as a vector, about the zero point.
        /// </summary>
        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            this.Origin.RotateAround(basePoint, angle);
            this.Direction.RotateAround(new Vector2(), angle);
            return this;
        }

        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            // The origin and the point one Direction beyond it are both mirrored, and their
            // difference, not normalized, becomes the new direction.
            var tempDir = this.Origin + this.Direction;
			this.Origin.Mirror(axisStart, axisDir);
            tempDir.Mirror(axisStart, axisDir);
            this.Direction = tempDir - this.Origin;

			return this;
        }

        public override Curve2d newMirror(Vector2 axisStart,Vector2 axisDir)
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
        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {
			// Only the origin is returned, whatever div is asked for.
			return new Vector2[] { this.Origin.Clone() };
        }

        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            double x1 = this.Origin.X;
            double y1 = this.Origin.Y;
            double x2 = this.Origin.X + this.Direction.X;
            double y2 = this.Origin.Y + this.Direction.Y;

            // A sloped line is tested by vertical offset from y = kx + b, a vertical one by x, and
            // a horizontal one by y. Example: origin (0, 0) and direction (1, 2) give k 2 and b 0,
            // and (1, 2.0005) passes with an offset of 0.0005, under 0.001.
            if (x2 != x1 && y1 != y2) {
                double k = (y2 - y1) * 1.0 / (x2 - x1);
				double b = y1 - k * x1;
				if (Math.Abs(point.Y - (point.X * k + b)) < epsilon) {
					return true;
				}
			}else if(x1 == x2){
					if (Math.Abs(point.X - x2) < epsilon) {
					return true;
				}
			} else {
				if (Math.Abs(point.Y - y2) < epsilon) {
					return true;
				}
			}
			return false;
		}


		public double SlopeToAngle(Line2d line2D,double epsilon = 0.001)
        {
            double angle =0.01;
            return angle;
        }


		public override (SnapPointType, Vector2) SnapPoint(Vector2 curPoint, List<Vector2> prePoints, double maxDistance, SnapPointType snapPointType, Polygon2d testPoly = null)
        {
			var ret = new CustomDictionary<Vector2, SnapPointType>();

            #region 解析捕捉点

            //中点
            if (snapPointType.Has(SnapPointType.Midpoint) && curPoint.DistanceTo(Origin) <= maxDistance) {
                ret.Add(Origin, SnapPointType.Midpoint);
            }
            //垂点
            if (snapPointType.Has(SnapPointType.Perpendicular) && !(prePoints is null)) {
                foreach (var pt in prePoints) {
                    // Each previous point's perpendicular foot on the line is offered when it lies
                    // near the cursor.
                    var foot = Line2d.FindFoot(Origin, Origin+Direction*1000, pt);
                    if (curPoint.DistanceTo(foot) <= maxDistance) {
                        ret.Add(foot, SnapPointType.Perpendicular);
                    }
                }
            }


            //最近点
            if (ret.Count == 0 && snapPointType.Has(SnapPointType.Nearest)) {
                // Nearest is tried only when no midpoint or perpendicular snap was found.
                MathEx.PointToLineDistance(Origin, Origin + Direction * 1000, curPoint, out Vector2 outPoint, out double dis);
				if (dis <= maxDistance) {
					ret.Add(outPoint, SnapPointType.Nearest);
				}
			}
			#endregion
			if (ret.Count > 0) {
				// Among the candidates the one closest to the cursor wins; with none, the base
				// class decides.
				var near = from p in ret
						  orderby p.Key.DistanceTo(curPoint)
						  select p;
				return (near.First().Value, near.First().Key);
			}
			return base.SnapPoint(curPoint, prePoints, maxDistance, snapPointType);
		}
    }

}
