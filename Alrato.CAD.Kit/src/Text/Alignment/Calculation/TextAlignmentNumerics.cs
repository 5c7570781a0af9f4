/*
 * Holds the tolerance test used to decide whether a recomputed double still matches an expected
 * one.
 */
using System;

namespace Alrato.CAD.Kit.Text.Alignment.Calculation
{
    internal static class TextAlignmentNumerics
    {
        private const double MachineEpsilon = 2.220446049250313e-16;
        /// <summary>
        /// For expected 1000 the allowed gap is 16 × 2.22e-16 × 1000, about 3.6e-12; below
        /// magnitude 1 it stays near 3.6e-15.
        /// </summary>
        private const double MaximumReflowErrorFactor = 16d;

        /// <summary>
        /// 两个有限值在相对误差 16 倍机器精度以内时视为同一派生值。
        /// </summary>
        internal static bool SameNativeDerivedValue(double expected, double actual)
            => !double.IsNaN(expected) && !double.IsInfinity(expected)
               && !double.IsNaN(actual) && !double.IsInfinity(actual)
               && Math.Abs(expected - actual) <= MaximumReflowErrorFactor * MachineEpsilon * Math.Max(1d, Math.Abs(expected));
    }
}
