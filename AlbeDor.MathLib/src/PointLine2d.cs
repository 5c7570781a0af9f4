/*
 * Holds an open polyline as a public list of vertices joined in order. IsPointOn checks each
 * consecutive pair of vertices as a Line2d. Mirror, RotateAround and Translate call the matching
 * Vector2 method on every vertex, and GetPoints returns cloned vertices.
 */
using System.Collections.Generic;
using System.Linq;
namespace AlbeDor.MathLib
{
    public class PointLine2d : Curve2d
    {
        /// <summary>
        /// Consecutive entries form the segments; the list may be shared with whoever passed it in.
        /// </summary>
        public List<Vector2> Points;

        /// <summary>
        /// A null list is replaced by an empty one. A given list is stored without copying, so
        /// later changes by the caller show up in this polyline.
        /// </summary>
        public PointLine2d(List<Vector2> points = null)
        {
            if (points == null)
            {
                points = new List<Vector2>();
            }
            Points = points;
            Type = Curve2dType.PointLine2d;
        }

        public override Curve2d Clone()
        {
            var tmp = new PointLine2d();
            tmp.Copy(this);
            return tmp;
        }
        public override void Copy(Curve2d src)
        {
            // The source must be a PointLine2d, or the cast yields null and s.Points throws.
            var s = src as PointLine2d;

            // If the source has no list, this polyline keeps its current points.
            if (s.Points != null)
            {  //清空points的内容
                this.Points = new List<Vector2>();
                //每一个值都是点
                foreach (var point in s.Points)
                {
                    this.Points.Add(point.Clone());
                }
            }
        }
        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {
            // div and scaleInFuture are not used; the vertices come back as clones, so changing
            // the array leaves the polyline unchanged.
            return this.Points.Select(p => p.Clone()).ToArray();
        }

        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            // Fewer than two vertices give no segment and return false. Three vertices give two
            // segments, 0–1 and 1–2, and the first hit returns true.
            for (int i = 0; i < Points.Count - 1; ++i)
            {
                int nextIndex = i + 1;
                // The Line2d is built from the stored vertices themselves, not clones.
                if (new Line2d(Points[i], Points[nextIndex]).IsPointOn(point, epsilon))
                {
                    return true;
                }
            }

            return false;
        }
        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            foreach (var item in Points)
            {
                // Each vertex is mirrored across the axis through axisStart with direction
                // axisDir.
                item.Mirror(axisStart, axisDir);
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
        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            foreach (var item in Points)
            {
                // Each vertex is rotated about basePoint by angle.
                item.RotateAround(basePoint, angle);
            }
            return this;
        }
        public override Curve2d Translate(Vector2 offset)
        {
            foreach (var item in Points)
            {
                // Each vertex gets the same offset.
                item.Add(offset);
            }
            return this;
        }
    }

}
