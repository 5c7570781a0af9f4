/*
 * Placement settings for line-type elements; scale defaults to 1 and rotation type to R.
 */
namespace AlbeDor.MathLib
{
   
    public class SpecialLineTypeProps
    {
        public double Rotation;
        public double Xoffset;
        public double Yoffset;
        public double Scale = 1;

        public LineTypeRotateType RotateType = LineTypeRotateType.R;
    }
}
