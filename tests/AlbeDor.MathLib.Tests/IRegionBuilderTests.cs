using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class IRegionBuilderTests
    {
        [Fact]
        public void PickPoint_TwelveSidedOutlineCutByADiameter_GivesTheHalfAroundThePoint()
        {
            // Twelve separate edges of radius 10 and a line across the middle: every edge is a
            // whole, bounded curve, and the pick point lies in the upper half.
            var p = Enumerable.Range(0, 12).Select(i => new Vector2(10 * Math.Cos(Math.PI * i / 6), 10 * Math.Sin(Math.PI * i / 6))).ToList();
            var sources = new LinkedList<LcObjectWrapper>();
            for (int i = 0; i < 12; i++)
                sources.AddLast(new LcObjectWrapper(i, new Curve2d[] { new Line2d(p[i].Clone(), p[(i + 1) % 12].Clone()) }));
            sources.AddLast(new LcObjectWrapper(12, new Curve2d[] { new Line2d(new Vector2(-12, 0), new Vector2(12, 0)) }));
            var loops = new BoundaryLoops();

            HatchToolsApi.computeHatchBoundaryFromPoint(sources, new Box2(new Vector2(-100, -100), new Vector2(100, 100)),
                new Point2d { XY = new Vector2(0, 3) }, ref loops, true, 0);

            Assert.Equal(1, loops.numLoops());
            loops.getLoopAt(0, out var loop);
            var edges = loop.SelectMany(c => c is Polyline2d pl ? pl.Curve2ds : new List<Curve2d> { c }).ToList();
            Assert.Equal(6 * 20 * Math.Sin(Math.PI / 12) + 20, edges.Sum(c => c.Length), 6);
        }
    }
}
