/*
 * Represents a curve as an ordered list of 3D points and changes it by mutating those points in
 * place. Clone builds an empty instance and fills it with point clones through Copy, while
 * Translate and the matrix transform change the stored points and return the same object.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    public class PointLine3d : Curve3d
    {
        public override Curve3dType Type => Curve3dType.PointLine3d;

        public List<Vector3> Points { get; set; }

        public PointLine3d(List<Vector3> points = null)
        {
            if (points == null)
            {
                points = new List<Vector3>();
            }

            // The list is stored as given, not copied, so the caller and this curve share it.
            Points = points;
        }


        public override bool Equals(Curve3d obj)
        {
            var line = obj as PointLine3d;
            if (line == null || Points == null || line.Points == null || Points.Count != line.Points.Count)
            {
                return false;
            }
            // Points are compared pairwise by index, so the same points in a different order are
            // not equal.
            for (int i = 0; i < Points.Count; i++)
            {
                if (!Points[i].Equals(line.Points[i])) return false;
            }
            return true;
        }

        public override Curve3d Clone()
        {
            // Passing null gives an empty list, which Copy then replaces with clones of this
            // curve's points.
            var result = new PointLine3d(null);
            result.Copy(this);
            return result;

        }

        public override void Copy(Curve3d src)
        {
            // A source of another type makes line null, and this throws NullReferenceException; a
            // null Points list leaves this curve's points unchanged.
            var line = src as PointLine3d;

            if (line.Points != null)
            {
                this.Points = new List<Vector3>();
                foreach (var pt in line.Points)
                {
                    Points.Add(pt.Clone());
                }
            }
        }

        public override Curve3d Translate(Vector3 offset)
        {
            foreach (var pt in Points)
            {
                pt.Add(offset);
            }

            return this;
        }

        public PointLine3d ApplyMatrix4(Matrix4 matrix)
        {
            // The cast holds because ApplyMatrix4Core returns this same instance.
            return (PointLine3d)ApplyMatrix4Core(matrix);
        }

        protected override Curve3d ApplyMatrix4Core(Matrix4 matrix)
        {
            this.Points.ForEach((p) => { p.ApplyMatrix4(matrix); });

            return this;
        }
    }
}
