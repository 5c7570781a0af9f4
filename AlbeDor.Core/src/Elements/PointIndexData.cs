/*
 * Holds the geometry of an index marker: the indexed point, an optional range point, a turn point,
 * a text anchor and a circle diameter. Clone builds a new instance with copied points. Translate,
 * Scale, Rotate and Mirror change the existing point objects in place. Rotate and Mirror do not
 * transform the text anchor; they place it at the moved turn point plus a saved offset, sometimes
 * reversed.
 */
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core.Elements
{
    public class PointIndexData
    {
        /// <summary>
        /// 被指物 记号点
        /// </summary>
        public Vector2 IndexPoint = null;
        /// <summary>
        /// 款注点
        /// </summary>
        public Vector2 RangePoint = null;
        /// <summary>
        /// 折点
        /// </summary>
        public Vector2 TurnPoint = null;
        /// <summary>
        /// 文字索引点
        /// </summary>
        public Vector2 TextIndexPoint = null;
        /// <summary>
        /// 编号圆直径
        /// </summary>
        public double Diameter = 10;
        public PointIndexData() { }
        /// <summary>
        /// RangePoint may be null and is copied only when present; the other three points are
        /// cloned directly.
        /// </summary>
        public PointIndexData Clone()
        {
            return new PointIndexData()
            {
                IndexPoint = this.IndexPoint.Clone(),
                TurnPoint = this.TurnPoint.Clone(),
                TextIndexPoint = this.TextIndexPoint.Clone(),
                RangePoint = this.RangePoint?.Clone(),
                Diameter = this.Diameter
            };
        }

        public void Translate(Vector2 vec)
        {
            IndexPoint.Add(vec);
            TurnPoint.Add(vec);
            TextIndexPoint.Add(vec);
            RangePoint?.Add(vec);
        }
        /// <summary>
        /// The matrix moves the points, but Diameter is a plain length and is multiplied by
        /// scaleFactor on its own, so 10 with a factor of 2 becomes 20.
        /// </summary>
        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            IndexPoint.ApplyMatrix3(matrix3);
            TurnPoint.ApplyMatrix3(matrix3);
            TextIndexPoint.ApplyMatrix3(matrix3);
            RangePoint?.ApplyMatrix3(matrix3);

            Diameter *= scaleFactor;
        }
        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            var matrix = Matrix3.RotateInRadian(rotateAngle, basePoint);

            // The text-to-turn offset is captured before TurnPoint moves, because it is reused
            // unrotated to place the text anchor.
            var textTurn=TextIndexPoint-TurnPoint;
            IndexPoint.ApplyMatrix3(matrix);
            TurnPoint.ApplyMatrix3(matrix);
            RangePoint?.ApplyMatrix3(matrix);

            // For angles in (π/2, 3π/2] the offset is reversed, so rotating by π turns an offset
            // of (5,0) into (-5,0) from the new turn point; negative angles never reverse it.
            if (rotateAngle>Math.PI/2&&rotateAngle<=1.5*Math.PI)
                TextIndexPoint = TurnPoint -  textTurn;
            else
                TextIndexPoint = TurnPoint +textTurn;
        }
        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var vec = (axisEnd - axisStart).Normalize();
            var textTurn = TextIndexPoint - TurnPoint;
            IndexPoint.Mirror(axisStart, vec);
            TurnPoint.Mirror(axisStart, vec);
            RangePoint?.Mirror(axisStart, vec);

            // The offset is reversed when the axis direction's angle falls in (π/4, 3π/4] or
            // (5π/4, 7π/4]; otherwise the text keeps its side of the turn point.
            var angle=vec.Angle();
            if ((angle > Math.PI / 4 && angle  <= 3 * Math.PI / 4)
                ||(angle > 5*Math.PI / 4 && angle <= 7 * Math.PI / 4))
                TextIndexPoint = TurnPoint - textTurn;
            else
                TextIndexPoint = TurnPoint + textTurn;
        }
    }
}
