using System;
using System.Linq;
using AlbeDor.MathLib.Hatch;
using AlbeDor.MathLib.Offset;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class OffsetInwardTests
    {
        [Fact]
        public void Offset_ConcaveOutlineInward_ShrinksIt()
        {
            var p = new[] { new Vector2(0, 0), new Vector2(20, 0), new Vector2(20, 10), new Vector2(10, 10), new Vector2(10, 20), new Vector2(0, 20) };
            var outline = new Polyline2d { Curve2ds = p.Select((v, i) => (Curve2d)new Line2d(v.Clone(), p[(i + 1) % p.Length].Clone())).ToList(), IsClosed = true };

            var result = OffsetApi.makeOffsetPolylineInward(outline, 1);

            var corners = result.Curve2ds.Select(c => ((Line2d)c).Start).ToListEx();
            Assert.Equal(224, Math.Abs(ShapeUtils.area(corners)), 6);
        }
    }
}
