/*
 * Keyframe track for string values whose linear and smooth interpolants come from optional static
 * factory delegates. When a delegate is unset, the matching factory method returns null.
 */
using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class StringKeyframeTrack : KeyframeTrack
    {
        public StringKeyframeTrack(string name, double[] times, double[] values, int? interpolation = null) : base(name, times, values, interpolation)
        {
            ValueTypeName = "string";
            ValueBufferType = "Array";
            DefaultInterpolation = 2300;
        }

        /// <summary>
        /// Shared by every instance and read only when the factory method runs, so it must be
        /// assigned before interpolants are requested.
        /// </summary>
        public static Func<double[], Interpolant> InterpolantFactoryMethodLinearFunc;
        public static Func<double[], Interpolant> InterpolantFactoryMethodSmoothFunc;

        public override Interpolant InterpolantFactoryMethodLinear(double[] result)
        {
            if(InterpolantFactoryMethodLinearFunc != null)
                return InterpolantFactoryMethodLinearFunc(result);
            return null;
        }

        public override Interpolant InterpolantFactoryMethodSmooth(double[] result)
        {
            if(InterpolantFactoryMethodSmoothFunc != null)
                return InterpolantFactoryMethodSmoothFunc(result);
            return null;
        }

    }
}
