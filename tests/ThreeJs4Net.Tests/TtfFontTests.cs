using System.Linq;
using ThreeJs4Net;
using Xunit;

namespace ThreeJs4Net.Tests
{
    public class TtfFontTests
    {
        /// <summary>The free DejaVu Sans of this machine, which the drawing preview ships as its fallback font.</summary>
        private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        [Fact]
        public void GlyphOutlineComesFromTheFontFileAtTheAskedSize()
        {
            var font = new TtfFont(DejaVuSans);

            var shape = font.GetTextShape('O', 100);

            // DejaVu Sans 'O': one outline with its counter as a hole, from the baseline (less
            // its overshoot) up to 0.742 em, advancing 0.787 em.
            var outline = Assert.Single(shape.Shapes);
            Assert.Single(outline.holes);
            var points = shape.Points.SelectMany(figure => figure).ToList();
            Assert.Equal(-1.4, points.Min(point => point.Y), 1);
            Assert.Equal(74.2, points.Max(point => point.Y), 1);
            Assert.Equal(78.7, font.GetAdvanceWidth('O', 100), 1);
        }
    }
}
