/*
 * A text fragment that also holds top and bottom strings, a divider character and the width of
 * each part.
 */
namespace AlbeDor.Core.Elements
{
    public class LcStackedText : LcMTextFragment
    {
        public double TopWidth;
        public double BottomWidth;
        public LcStackedText() : base()
        {
        }

        public string Top { get; set; }
        public string Bottom { get; set; }
        public char Divider { get; set; }
    }
}
