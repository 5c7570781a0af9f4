using System;
using System.Reflection;
using AlbeDor.MathLib.Hatch;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class RegionExtentsTests
    {
        private static readonly Type ExtentsType = typeof(RegionInterval).Assembly.GetType("AlbeDor.MathLib.Hatch.RegionExtents");

        private static object Call(object target, string name, params object[] args)
        {
            return ExtentsType.InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, args);
        }

        [Fact]
        public void IsSwelledExtents_TrueOnlyAfterASwell()
        {
            var extents = Activator.CreateInstance(ExtentsType, new Box2(new Vector2(0, 0), new Vector2(10, 10)));

            var before = (bool)Call(extents, "isSwelledExtents");
            Call(extents, "swell", 1.0);

            Assert.False(before);
            Assert.True((bool)Call(extents, "isSwelledExtents"));
        }
    }
}
