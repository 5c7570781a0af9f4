/*
 * Holds the points of an ordinate dimension (origin, defining point and leader end) together with
 * the inherited TextLocation. Clone copies each point, while the transform methods change all four
 * points in place by adding a vector or applying a matrix.
 */
using AlbeDor.MathLib;
using System;



namespace AlbeDor.Core.Elements
{
    public class OrdinateData : DimData
    {

        public Vector2 Origin;
        public Vector2 DefiningPoint;
        public Vector2 LeaderEndPoint;

        public OrdinateData()
        {
        }

        /// <summary>
        /// Copies each of the four points, including TextLocation, with its own Clone.
        /// </summary>
        public OrdinateData Clone()
        {
            return new OrdinateData
            {
                Origin = Origin.Clone(),
                DefiningPoint = DefiningPoint.Clone(),
                LeaderEndPoint = LeaderEndPoint.Clone(),
                TextLocation = TextLocation.Clone()
            };
        }

        /// <summary>
        /// Moves every point in place, so existing point objects change rather than being replaced.
        /// </summary>
        public void Translate(Vector2 vec)
        {

            Origin.Add(vec);
            DefiningPoint.Add(vec);
            LeaderEndPoint.Add(vec);
            TextLocation.Add(vec);
        }

        /// <summary>
        /// Transforms all four points by the matrix alone.
        /// </summary>
        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            Origin.ApplyMatrix3(matrix3);
            DefiningPoint.ApplyMatrix3(matrix3);
            LeaderEndPoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }

        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // Rotates all four points about basePoint by an angle in radians.
            var matrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
            Origin.ApplyMatrix3(matrix3);
            DefiningPoint.ApplyMatrix3(matrix3);
            LeaderEndPoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }

        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var axisVec = axisEnd - axisStart;
            axisVec.Normalize();
            
            // Reflects all four points across the line through axisStart and axisEnd.
            Matrix3 matrix3 = Matrix3.GetMirror(axisStart, axisEnd);
            
            Origin.ApplyMatrix3(matrix3);
            DefiningPoint.ApplyMatrix3(matrix3);
            LeaderEndPoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }
    }
}
