using System;
using System.Reflection;
using AlbeDor.MathLib.Hatch;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class RegionCurveCurveIntImplTests
    {
        private static readonly Assembly MathLib = typeof(RegionInterval).Assembly;
        private static readonly Type ImplType = MathLib.GetType("AlbeDor.MathLib.Hatch.RegionCurveCurveIntImpl");

        private static object Call(object target, string name, params object[] args)
        {
            return ImplType.InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, args);
        }

        [Fact]
        public void Copy_AfterTheIntersectionsAreComputed_KeepsThem()
        {
            var segmentType = MathLib.GetType("AlbeDor.MathLib.Hatch.RegionLineSeg");
            var first = Activator.CreateInstance(segmentType, new Line2d(new Vector2(0, 0), new Vector2(10, 10)));
            var second = Activator.CreateInstance(segmentType, new Line2d(new Vector2(0, 10), new Vector2(10, 0)));
            var intersector = Activator.CreateInstance(ImplType, first, second, null);

            Assert.Equal(1, (int)Call(intersector, "numIntPoints"));
            Assert.Equal(1, (int)Call(Call(intersector, "Copy"), "numIntPoints"));
        }

        [Fact]
        public void OverlapDirection_AsTheFirstQueryOnLinesRunningOppositeWays_IsFalse()
        {
            // Overlapping lines are intersected inside a region builder, which is made here.
            var builderType = MathLib.GetType("AlbeDor.MathLib.Hatch.RegionBuilder");
            var builder = builderType.GetMethod("createObjectEnt").Invoke(null, null);
            try
            {
                var segmentType = MathLib.GetType("AlbeDor.MathLib.Hatch.RegionLineSeg");
                var first = Activator.CreateInstance(segmentType, new Line2d(new Vector2(0, 0), new Vector2(10, 0)));
                var second = Activator.CreateInstance(segmentType, new Line2d(new Vector2(8, 0), new Vector2(2, 0)));
                var intersector = Activator.CreateInstance(ImplType, first, second, null);

                Assert.False((bool)Call(intersector, "overlapDirection"));
            }
            finally
            {
                builderType.GetMethod("DeleteThis").Invoke(builder, null);
            }
        }
    }
}
