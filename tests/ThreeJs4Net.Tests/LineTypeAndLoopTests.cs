using System.Linq;
using AlbeDor.MathLib;
using ThreeJs4Net;
using Xunit;

namespace ThreeJs4Net.Tests
{
    public class LineTypeAndLoopTests
    {
        // A 20-long line with the 10-long pattern "dash 4, gap 6": the pattern is centred, so dashes
        // run 0-2, 8-12 and 18-20, whatever the line width.
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void DashedLineOfWholePatternsDrawsEveryDash(double lineWidth)
        {
            var canvas = new LcCanvasGlobal();
            var paint = new LcPaint
            {
                Color = new Color(0xFFFFFF),
                IsStroke = true,
                LineWidth = lineWidth,
                LineType = new RenderLineType { Name = "DASHED", Length = 10, DrawCommands = new double[] { 4, -6 } },
            };

            canvas.DrawCurve(paint, new Line2d(new Vector2(0, 0), new Vector2(20, 0)));

            var dashes = canvas.GetRenderObjs().Values.SelectMany(l => l).OfType<LightLine>()
                .Select(l => (l.geometry.Position[0], l.geometry.Position[l.geometry.PositionLength - 3])).ToList();
            Assert.Equal(new[] { (0.0, 2.0), (8.0, 12.0), (18.0, 20.0) }, dashes);
        }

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
