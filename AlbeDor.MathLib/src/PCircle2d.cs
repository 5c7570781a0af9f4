/*
 * Models a full circle as a closed curve held by a center vector and a radius, placed in the
 * polyline family of curves. Length, the point test and point sampling are computed straight from
 * center and radius. Curve2ds exposes the circle as two half arcs. The transform methods either
 * call a method on the stored Center or replace Center with the point a Matrix3 or an offset
 * produces, then return the same instance so calls can be chained.
 */
using System;
using System.Collections.Generic;

using System.Text.Json.Serialization;

namespace AlbeDor.MathLib
{
    public class PCircle2d : Polyline2d
    {
        [JsonInclude]
        public Vector2 Center { get; set; }
        public double Radius { get; set; }

        public override bool IsClosed => true;

        public override List<Curve2d> Curve2ds
        {
            get
            {
               // A new list of two half arcs, 0 to π and π to 2π, with the same center and radius
               // is built on every read, so editing the returned list does not change the circle.
               return new List<Curve2d>{ new Arc2d(0,Math.PI,Center,Radius,false),new Arc2d(Math.PI,2*Math.PI,Center,Radius,false)};
            }

            set { base.Curve2ds = value; }
        }

        /// <summary>
        /// Circumference 2πr; for example radius 2 gives about 12.566.
        /// </summary>
        public override double Length { get => Radius * Math.PI*2; }

        public PCircle2d()
        {
            Center = null;
            Type = Curve2dType.PCircle2d;
            IsClosed = true;
        }
        /// <summary>
        /// The given center object is stored as is, not cloned, so the caller and this circle share
        /// the same vector.
        /// </summary>
        public PCircle2d(Vector2 center, double radius)
        {
            Type = Curve2dType.PCircle2d;
            IsClosed = true;
            Center = center;
            Radius = radius;
        }

        /// <summary>
        /// The source must be a PCircle2d with a non-null Center. Any other curve type makes the
        /// cast yield null, and s.Center then throws. Center is cloned so the two circles do not
        /// share one vector.
        /// </summary>
        public override void Copy(Curve2d src)
        {
            var s = src as PCircle2d;
            this.Center = s.Center.Clone();
            this.Radius= s.Radius;
            this.Name = s.Name;
        }
        public override Curve2d Clone()
        {
            // Goes through the parameterless constructor so Type and IsClosed are set, then takes
            // center, radius and name from this circle.
            var tmp=new PCircle2d();
            tmp.Copy(this);
            return tmp;

        }
        public static PCircle2d CreateCR(Vector2 center, double radius)
        {
            // The object initializer runs the parameterless constructor first, so Type and
            // IsClosed are set before Center and Radius are assigned.
            return new PCircle2d { Center = center, Radius = radius };
        }
        public override Curve2d Translate(Vector2 offset)
        {
            Center.Add(offset);
            return this;
        }

        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            Center.RotateAround(basePoint, angle);
            return this;
        }

        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            // The point is on the circle when its distance from the center is within epsilon of
            // the radius. With center (0,0), radius 5 and point (5.0005,0), the gap is 0.0005 <
            // 0.001, so the result is true. A gap of exactly epsilon gives false.
            if (Math.Abs(point.DistanceTo(Center) - Radius) < epsilon)
            {
                return true;
            }
            return false;
        }
        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            Center.Mirror(axisStart, axisDir);
            return this;
        }

        public override Curve3d ToCurve3d()
        {
            return new Circle3d(this.Center.ToVector3(), this.Radius);
        }
        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {    
            // A div of zero or less asks MathEx.GetArcDiv for a count, based on the radius scaled
            // by scaleInFuture over a full turn.
            if (div <= 0)
            {
                div = MathEx.GetArcDiv(Radius * scaleInFuture, Math.PI * 2);
            }
            // div segments need div+1 points. t runs from 0 to 1 inclusive, so the last point
            // closes back onto the first; div 4 samples t = 0, 0.25, 0.5, 0.75, 1.
            var points = new Vector2[div+1];

            for (int i = 0; i <= div; ++i)
            {

                double t = (double)i / div;

                points[i] = Ellipse2d.getEllipsePoint(this.Center, this.Radius, this.Radius, 0, Math.PI * 2, 0, false, t);
            }

            return points;
        }
        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir)
        {
            // Reflection keeps the radius. Only the center goes through the mirror matrix, and it
            // is given a clone of the current center.
            var tmp = PCircle2d.CreateCR(Matrix3.GetMirror(axisDir, axisStart).MultiplyPoint(Center.Clone()), Radius);
            Center = tmp.Center;
            Radius = tmp.Radius;
            return this;
        }

        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle)
        {
            // Rotation about basePoint moves only the center, and the radius stays the same.
            var tmp = PCircle2d.CreateCR(Matrix3.RotateInRadian(rotateAngle, basePoint).MultiplyPoint(Center.Clone()), Radius);
            Center = tmp.Center;
            Radius = tmp.Radius;
            return this;
        }
        public override Curve2d Move(Vector2 startPoint, Vector2 endPoint)
        {
            // The offset is end minus start. With start (1,1) and end (4,5) the offset is (3,4),
            // so a center at (0,0) moves to (3,4). The result is a new vector rather than a change
            // to the old one.
            var offsetX = endPoint.X - startPoint.X;
            var offsetY = endPoint.Y - startPoint.Y;
            var tmp = PCircle2d.CreateCR(new Vector2(Center.X + offsetX, Center.Y + offsetY), Radius);
            Center = tmp.Center;
            Radius = tmp.Radius;
            return this;
        }
        public override Curve2d Move(Vector2 moveVector)
        {
            var tmp = PCircle2d.CreateCR(new Vector2(Center.X + moveVector.X, Center.Y + moveVector.Y), Radius);
            Center = tmp.Center;
            Radius = tmp.Radius;
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, double scaleFactor)
        {
            // The center is scaled about basePoint, and the radius is multiplied by the same
            // factor; factor 2 turns radius 3 into 6.
            var tmp = PCircle2d.CreateCR(Matrix3.GetScale(scaleFactor, basePoint).MultiplyPoint(Center.Clone()), Radius * scaleFactor);
            Center = tmp.Center;
            Radius = tmp.Radius;
            return this;
        }
        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3)
        {
            // The caller's matrix moves the center, and scaleFactor scales the radius on its own,
            // so the two must describe the same scaling for the result to stay consistent.
            var tmp = PCircle2d.CreateCR(matrix3.MultiplyPoint(Center.Clone()), Radius * scaleFactor);
            Center = tmp.Center;
            Radius = tmp.Radius;
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2)
        {
            var XYpoint = Matrix3.GetScale(basePoint, scaleVector, box2).MultiplyPoint(Center.Clone());
            // The radius factor is the distance from basePoint to scaleVector divided by half the
            // box width. A distance of 10 with width 8 gives 10 / 4 = 2.5.
            var scaleFactor = Vector2.Distance(basePoint, scaleVector) / (box2.Width / 2);
            var tmp = PCircle2d.CreateCR(XYpoint, Radius * scaleFactor);
            Center = tmp.Center;
            Radius = tmp.Radius;
            return this;
        }

    }

}
