/*
 * Shape line-type element settings: the shape's name and its file.
 */
namespace AlbeDor.MathLib
{
    public class ShapeLineTypeProps : SpecialLineTypeProps
    {
        public string ShapeName;

        public string ShapeFileName;
    }
}
