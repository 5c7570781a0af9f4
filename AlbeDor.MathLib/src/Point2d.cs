/*
 * Represents a single location as a curve that is open and has zero length. Its XY field is
 * changed by the translate, rotate, mirror and matrix methods. GetPoints returns repeated copies
 * of the point, and ToCurve3d lifts it to a one-point 3D point line.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib
{
    public class Point2d : Curve2d
    {
        /// <summary>
        /// System.Text.Json skips public fields by default, so JsonInclude is needed for XY to be
        /// serialized.
        /// </summary>
        [JsonInclude]
        public Vector2 XY;

        public override bool IsClosed => false;

        public override double Length => 0;

        public Point2d()
        {
            Type = Curve2dType.Point2d;
            XY = new Vector2();
        }

        public override void Copy(Curve2d src)
        {
            // The source must be a Point2d, or the cast yields null and s.XY throws. XY is cloned
            // so the two points stay independent.
            var s = src as Point2d;
            this.XY = s.XY.Clone();
            this.Name = s.Name;
        }
        public override Curve2d Clone()
        {
            var tmp=new Point2d();
            tmp.Copy(this);
            return tmp;
        }
        public override Curve2d Translate(Vector2 offset)
        {
            XY.Add(offset);
            return this;
        }

        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            XY.RotateAround(basePoint, angle);
            return this;
        }

        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            XY.Mirror(axisStart, axisDir);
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
            // Shifts by end minus start. With start (1,1) and end (3,2) the point moves by (2,1).
            XY.Add(endPoint - startPoint);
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

        public Point2d ApplyMatrix(Matrix3 matrix)
        {
            // The cast holds because ApplyMatrixCore returns this.
            return (Point2d)this.ApplyMatrixCore(matrix);
        }

        protected override Curve2d ApplyMatrixCore(Matrix3 matrix)
        {
            this.XY.ApplyMatrix3(matrix);

            return this;
        }
        public override Curve2d TransformBy(Matrix3 matrix)
        {
            // Applies the matrix to XY in the same way as ApplyMatrixCore.
            this.XY.ApplyMatrix3(matrix);
            return this;
        }
        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {
            // Returns div+1 separate clones of the same point, matching the count other curves
            // give for div segments; the default 5 yields 6 copies. A div of -1 gives an empty
            // array, and anything lower throws OverflowException from the array size.
            var points = new Vector2[div + 1];

            for (int i = 0; i <= div; ++i)
            {
                points[i] = XY.Clone();
            }
            return points;
        }
        public override Curve3d ToCurve3d()
        {
            // Lifts the point into a 3D point line with one vertex.
            return new PointLine3d(new List<Vector3> { this.XY.ToVector3() });
        }
        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            // The test uses strict less-than, so a distance of exactly epsilon is not on the
            // point.
            if (point.DistanceTo(XY) < epsilon)
            {
                return true;
            }
            return false;

        }


    }
}
