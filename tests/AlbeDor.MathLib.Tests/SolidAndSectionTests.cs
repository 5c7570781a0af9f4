using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Brep;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class SolidAndSectionTests
    {
        [Fact]
        public void Delaunay_ScatteredPoints_CoverTheHull()
        {
            // Five of the seven points lie on the hull, so a full triangulation has 2*7-2-5 = 7
            // triangles.
            var points = new List<Vector3> { new Vector3(77, 40, 0), new Vector3(17, 99, 0), new Vector3(11, 31, 0), new Vector3(80, 45, 0), new Vector3(22, 1, 0), new Vector3(77, 3, 0), new Vector3(1, 51, 0) };

            Assert.Equal(7, new TriangulationApi().Process(points).Count);
        }
    }
}
