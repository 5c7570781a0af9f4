/*
 * Holds the text position for dimension data and provides translate, scale, rotate and mirror
 * operations. Scale, Rotate and Mirror each build a Matrix3 and pass it to ApplyMatrix. On this
 * type ApplyMatrix returns the instance unchanged, so these transforms have no effect unless
 * ApplyMatrix is overridden.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 标注数据基类
    /// </summary>
    public class DimData
    {
        /// <summary>
        /// 文字位置
        /// </summary>
        public Vector2 TextLocation;

        /// <summary>
        /// 标注数据类
        /// </summary>
        public DimData()
        {

        }

        /// <summary>
        /// 应用矩阵
        /// </summary>
        /// <param name="matrix3"></param>
        /// <returns></returns>
        public virtual DimData ApplyMatrix( Matrix3 matrix3)
        {
            return this;
        }

        public virtual void Translate(Vector2 vec)
        {

        }

        public virtual void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // The scale factor is ignored here, and only the supplied matrix reaches ApplyMatrix.
            ApplyMatrix(matrix3);
        }

        public virtual void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // The rotation is taken about basePoint rather than the origin.
            Matrix3 matrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
            ApplyMatrix(matrix3);
        }

        public virtual void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            Matrix3 matrix3 = Matrix3.GetMirror(axisStart, axisEnd);
            ApplyMatrix(matrix3);
        }
    }
}
