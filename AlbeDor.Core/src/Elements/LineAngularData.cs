/*
 * Holds the geometry of a line angular dimension: one arc point, two construction lines given by
 * their start and end points, and the text location inherited from DimData. Clone builds a fresh
 * set of points. Rotate and Mirror each build one matrix and apply it to all six points in the
 * same order.
 */
using AlbeDor.MathLib;
using AlbeDor.Core;

namespace AlbeDor.Core.Elements
{
    public class LineAngularData : DimData
    {
        public Vector2 ArcPoint;
        public Vector2 XLine1Start;
        public Vector2 XLine1End;
        public Vector2 XLine2Start;
        public Vector2 XLine2End;

        public LineAngularData()
        {

        }

        /// <summary>
        /// Includes the inherited TextLocation along with the five points declared here, so the
        /// clone carries the full set.
        /// </summary>
        public LineAngularData Clone()
        {
            return new LineAngularData()
            {
                ArcPoint = ArcPoint.Clone(),
                XLine1Start = XLine1Start.Clone(),
                XLine1End = XLine1End.Clone(),
                XLine2Start = XLine2Start.Clone(),
                XLine2End = XLine2End.Clone(),
                TextLocation = TextLocation.Clone()
            };
        }

        public void Translate(Vector2 vec)
        {
            ArcPoint.Add(vec);
            XLine1Start.Add(vec);
            XLine1End.Add(vec);
            XLine2Start.Add(vec);
            XLine2End.Add(vec);
            TextLocation.Add(vec);
        }

        /// <summary>
        /// As in the leader data, the scaling comes from matrix3 alone, which was built with its
        /// own base point and factor.
        /// </summary>
        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            ArcPoint.ApplyMatrix3(matrix3);
            XLine1Start.ApplyMatrix3(matrix3);
            XLine1End.ApplyMatrix3(matrix3);
            XLine2Start.ApplyMatrix3(matrix3);
            XLine2End.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }

        /// <summary>
        /// The rotation is about basePoint, so a basePoint at the arc point leaves that point where
        /// it is.
        /// </summary>
        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            var matrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);

            ArcPoint.ApplyMatrix3(matrix3);
            XLine1Start.ApplyMatrix3(matrix3);
            XLine1End.ApplyMatrix3(matrix3);
            XLine2Start.ApplyMatrix3(matrix3);
            XLine2End.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }

        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var matrix3 = Matrix3.GetMirror(axisStart, axisEnd);

            ArcPoint.ApplyMatrix3(matrix3);
            XLine1Start.ApplyMatrix3(matrix3);
            XLine1End.ApplyMatrix3(matrix3);
            XLine2Start.ApplyMatrix3(matrix3);
            XLine2End.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }
    }
}
