/*
 * Text line-type element settings: the text and its text style.
 */
namespace AlbeDor.MathLib
{
    public class TextLineTypeProps : SpecialLineTypeProps
    {
       
       public string TextStyle;

      
        public string Text;
    }
}
