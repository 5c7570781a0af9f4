// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.Geometry (not the real library):
// the comparison tolerance of points and vectors.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint)
        {
            EqualVector = equalVector;
            EqualPoint = equalPoint;
        }

        public double EqualVector { get; }
        public double EqualPoint { get; }

        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);

        public override string ToString() => "(" + EqualVector + "," + EqualPoint + ")";
    }
}
