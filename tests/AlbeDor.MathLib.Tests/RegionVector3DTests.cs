using System;
using System.Linq;
using System.Reflection;
using AlbeDor.MathLib.Hatch;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class RegionVector3DTests
    {
        private static readonly Type VectorType = typeof(RegionInterval).Assembly.GetType("AlbeDor.MathLib.Hatch.RegionVector3D");

        [Fact]
        public void Normalize_ZeroVector_StaysZero()
        {
            var vector = Activator.CreateInstance(VectorType, 0.0, 0.0, 0.0);

            VectorType.InvokeMember("normalize", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, vector, new object[] { null });

            Assert.Equal(new[] { 0.0, 0.0, 0.0 }, new[] { "x", "y", "z" }.Select(name => (double)VectorType.GetProperty(name).GetValue(vector)));
        }
    }
}
