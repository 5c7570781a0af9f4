namespace AlbeDor.MathLib.Hatch
{
    internal class RegionNurbCurve : RegionSplineEnt
    {
        /// <summary>
        /// Extension is measured either as an absolute length or as a percentage of the curve.
        /// </summary>
        public enum ExtendType { kAbsoluteDistance, kRelativePercentage }
        public enum EndExtension { kOnStart, kOnEnd, kOnBoth }
        /// <summary>
        /// End conditions for fitting a spline through points, set for each end or as closed.
        /// </summary>
        public enum BoundaryCondition { kBothConic, kBothNatual, kBothVector, kClosed, kVectorAndConic, kConicAndVector }

        public class ControlPolygon
        {
        }
    }
}
