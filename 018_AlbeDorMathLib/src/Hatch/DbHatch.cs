namespace AlbeDor.MathLib.Hatch
{
    internal class DbHatch : RegionEntity
    {
        public enum GradientPatternType
        {
            kPreDefinedGradient = 0,
            kUserDefinedGradient = 1
        }


        public enum HatchEdgeType
        {
            kNone = 0,		//!< None.
            kLine = 1,
            kCirArc = 2,
            kEllArc = 3,
            kSpline = 4
        }


        /// <summary>
        /// Flag values are powers of two so a loop type can combine several of them with bitwise
        /// OR.
        /// </summary>
        public enum HatchLoopType
        {
            kDefault = 0,

            kExternal = 1,
            kPolyline = 2,
            kDerived = 4,
            kTextbox = 8,		//!< 8
            kOutermost = 16,		//!< 16
            kNotClosed = 32,		//!< 32
            kSelfIntersecting = 64,		//!< 64
            kTextIsland = 128,		//!< 128
            kDuplicate = 256,		//!< 256
            kIsAnnotative = 512,
            kDoesNotSupportScale = 1024,
            kForceAnnoAllVisible = 2048,
            kOrientToPaper = 4096,
            kIsAnnotativeBlock = 8192
        };


        public enum HatchObjectType
        {
            kHatchObject = 0,
            kGradientObject = 1
        };


        public enum HatchPatternType
        {
            kUserDefined = 0,
            kPreDefined = 1,
            kCustomDefined = 2
        }


        public enum HatchStyle
        {
            kNormal = 0,
            kOuter = 1,
            kIgnore = 2
        }
    }
}
