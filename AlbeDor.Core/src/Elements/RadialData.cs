/*
 * Holds the center, the chord point and the inherited text location of a DimData subclass, and
 * transforms all three in place. Unlike PointIndexData, rotation and mirroring apply one matrix to
 * every point, including the text location.
 */
using AlbeDor.Core.Elements.Dim;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class RadialData : DimData
    {
        public Vector2 Center;
        public Vector2 ChonrdPoint;

        public RadialData() {}
        /// <summary>
        /// The copy carries only Center, ChonrdPoint and TextLocation; other inherited DimData
        /// values keep the defaults of a new instance.
        /// </summary>
        public RadialData Clone()
        {
            return new RadialData()
            {
                Center = this.Center.Clone(),
                ChonrdPoint = this.ChonrdPoint.Clone(),
                TextLocation = this.TextLocation.Clone(),
            };
        }

        public void Translate(Vector2 vec)
        {
            Center.Add(vec);
            ChonrdPoint.Add(vec);
            TextLocation.Add(vec);
        }
        /// <summary>
        /// Only the matrix is applied; scaleFactor has no effect here.
        /// </summary>
        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            Center.ApplyMatrix3(matrix3);
            ChonrdPoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }
        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            var matrix = Matrix3.RotateInRadian(rotateAngle, basePoint);
            Center.ApplyMatrix3(matrix);
            ChonrdPoint.ApplyMatrix3(matrix);
            TextLocation.ApplyMatrix3(matrix);
        }
        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // The reflection matrix is built straight from the two axis points rather than from a
            // normalized direction.
            var matrix = Matrix3.GetMirror(axisStart, axisEnd);
            Center.ApplyMatrix3(matrix);
            ChonrdPoint.ApplyMatrix3(matrix);
            TextLocation.ApplyMatrix3(matrix);
        }

    }
}
