using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class RegionBuilderTests
    {
        [Fact]
        public void PickPoint_OpenPolylineEndingBesideItsFirstEdge_IsClosedAcrossTheGap()
        {
            // The end (0, 0.05) lies 0.05 above the first edge, within the 0.1 gap that a pixel
            // density of 10 gives; the start (-5, 0) is far from the rest.
            var p = new[] { new Vector2(-5, 0), new Vector2(10, 0), new Vector2(10, 10), new Vector2(0, 10), new Vector2(0, 0.05) };
            var outline = new Polyline2d { Curve2ds = Enumerable.Range(0, 4).Select(i => (Curve2d)new Line2d(p[i].Clone(), p[i + 1].Clone())).ToList() };
            var sources = new LinkedList<LcObjectWrapper>();
            sources.AddLast(new LcObjectWrapper(0, new Curve2d[] { outline }));
            var loops = new BoundaryLoops();

            HatchToolsApi.set_pixel_density(10, 10);
            try
            {
                HatchToolsApi.computeHatchBoundaryFromPoint(sources, new Box2(new Vector2(-100, -100), new Vector2(100, 100)),
                    new Point2d { XY = new Vector2(5, 5) }, ref loops, true, 0);
            }
            finally
            {
                HatchToolsApi.set_pixel_density(0, 0);
            }

            Assert.Equal(1, loops.numLoops());
        }
    }
}
