/*
 * Holds an elevation mark's text, its insertion point and a width for the number, which only the
 * property setter assigns.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class ElevationMarkTextInfo
    {
        public string Content { get; set; }
        public Vector2 InsertPoint { get; set; }
        public double ElevationNumberWidth { get; set; }

        public ElevationMarkTextInfo(string content,Vector2 insertPoint) {
            this.Content = content;
            this.InsertPoint = insertPoint;
        }
        public ElevationMarkTextInfo() { }
    }
}
