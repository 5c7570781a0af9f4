/*
 * Declares an angular dimension element whose clone and copy go only through the LcDim base, and
 * an ArcData container holding two extension points, an arc point, a centre point and the
 * inherited TextLocation. ArcData's transforms mutate each of those five points in place, either
 * by adding a vector or by applying one Matrix3.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using static System.Collections.Specialized.BitVector32;

namespace AlbeDor.Core.Elements
{
    public class DimAngular : LcDim
    {
        public DimAngular()
        {
        }

        public override LcElement Clone()
        {
            var element = new DimAngular();
            element.Copy(this);
            // Copy fills the new element before it is initialized against this element's Document.
            element.Initilize(Document);
            return element;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
        }
    }

    public class ArcData : DimData
    {
        public Vector2 XLine1Point;
        public Vector2 XLine2Point;
        public Vector2 ArcPoint;
        public Vector2 CenterPoint;

        public ArcData()
        {
        }

        public ArcData Clone()
        {
            // Each point is cloned separately, so every one of the five must be non-null.
            return new ArcData
            {
                XLine1Point = XLine1Point.Clone(),
                XLine2Point = XLine2Point.Clone(),
                ArcPoint = ArcPoint.Clone(),
                CenterPoint = CenterPoint.Clone(),
                TextLocation = TextLocation.Clone(),
            };
        }

        public void Translate(Vector2 vec)
        {
            XLine1Point.Add(vec);
            XLine2Point.Add(vec);
            ArcPoint.Add(vec);
            CenterPoint.Add(vec);
            TextLocation.Add(vec);
        }

        /// <summary>
        /// Only the matrix is applied; scaleFactor does not affect the points.
        /// </summary>
        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            XLine1Point.ApplyMatrix3(matrix3);
            XLine2Point.ApplyMatrix3(matrix3);
            ArcPoint.ApplyMatrix3(matrix3);
            CenterPoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }

        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // One rotation matrix about basePoint is built and shared by all five points.
            var matrix = Matrix3.RotateInRadian(rotateAngle, basePoint);
            XLine1Point.ApplyMatrix3(matrix);
            XLine2Point.ApplyMatrix3(matrix);
            ArcPoint.ApplyMatrix3(matrix);
            CenterPoint.ApplyMatrix3(matrix);
            TextLocation.ApplyMatrix3(matrix);
        }

        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var matrix = Matrix3.GetMirror(axisStart, axisEnd);
            XLine1Point.ApplyMatrix3(matrix);
            XLine2Point.ApplyMatrix3(matrix);
            ArcPoint.ApplyMatrix3(matrix);
            CenterPoint.ApplyMatrix3(matrix);
            TextLocation.ApplyMatrix3(matrix);
        }
    }
}
