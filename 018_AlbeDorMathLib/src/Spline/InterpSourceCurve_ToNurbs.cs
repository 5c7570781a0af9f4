using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Spline
{
    /// <summary>
    /// Classes with no members; they serve only as type names and as the base class of
    /// InterpSourceCurve_ToNurbs.
    /// </summary>
    class SourceCurve2
    {
        public SourceCurve2()
        {
        }
    }

    class CommonAlloc
    {
        public CommonAlloc() 
        {
        }

    }

    class HermiteCurveInterpolator3d
    {
    }
    class InterpSourceCurve_ToNurbs : SourceCurve2
    {
    }
}
