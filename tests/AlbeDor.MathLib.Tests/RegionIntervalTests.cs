using AlbeDor.MathLib.Hatch;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class RegionIntervalTests
    {
        [Fact]
        public void Subtract_OverlapAtTheLowerEnd_KeepsThePartAbove()
        {
            var left = new RegionInterval();
            var right = new RegionInterval();

            var pieces = new RegionInterval(5, 15).subtract(new RegionInterval(0, 10), ref left, ref right);

            Assert.Equal(1, pieces);
            Assert.Equal(10, left.lowerBound());
            Assert.Equal(15, left.upperBound());
        }

        [Fact]
        public void Set_BoundedBelowOnly_ContainsEverythingAboveTheBound()
        {
            var interval = new RegionInterval(0, 1);

            interval.set(true, 5);

            Assert.True(interval.contains(100));
            Assert.False(interval.contains(4));
        }
    }
}
