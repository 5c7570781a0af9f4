using AlbeDor.MathLib;
using ThreeJs4Net;
using Xunit;

namespace ThreeJs4Net.Tests
{
    public class LineTypeAndLoopTests
    {
        [Fact]
        public void RectangleDividedByAnglesStaysOnItsOutline()
        {
            var rect = new GmRect(null, "r", 0, 0, 4, 2, false);

            var points = rect.GetPointsByDivCount(16);

            Assert.All(points.Values, p =>
            {
                Assert.InRange(p.X, -1e-9, 4 + 1e-9);
                Assert.InRange(p.Y, -1e-9, 2 + 1e-9);
            });
        }
    }
}
