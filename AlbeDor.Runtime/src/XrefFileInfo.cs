/*
 * Holds the options for inserting an external reference file and builds its placement transform.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public class XrefFileInfo
    {
        public string FilePath;
        public FilePathType FilePathType;
        public bool SelectInsert;
        public double InsertionX;
        public double InsertionY;
        public double InsertionZ;
        public bool SelectScale;
        public double ScaleX;
        public double ScaleY;
        public double ScaleZ;
        public bool SelectRotate;
        public double Rotation;
        public bool IsOverlay;

        public Matrix3 MakeMatrix()
        {
            var m1 = Matrix3.RotateInRadian(Rotation);
            var m2 = Matrix3.GetScale(new Vector2(ScaleX, ScaleY));
            var m3 = Matrix3.GetTranslate(new Vector2(InsertionX, InsertionY));
            // Rotation is taken in radians, and only the X and Y values are used. When matrices
            // act on column vectors, this product scales first, then rotates, then moves the
            // result to the insertion point.
            return m3 * m1 * m2;
        }
    }
}
