using System;

namespace AlbeDor.Compatibility;

/// <summary>
/// The newer-framework math helpers this assembly calls, for .NET 4.8 (the same helpers 003 and
/// 029 keep for themselves).
/// </summary>
internal static class FrameworkCompatibility {
    internal static bool IsOddInteger(int value)
        => (value & 1) != 0;

    /// <summary>
    /// Scales by the larger magnitude so that squaring cannot overflow. Infinity takes precedence
    /// over NaN.
    /// </summary>
    internal static double Hypot(double x, double y) {
        x = Math.Abs(x);
        y = Math.Abs(y);

        if (double.IsInfinity(x) || double.IsInfinity(y))
            return double.PositiveInfinity;
        if (double.IsNaN(x) || double.IsNaN(y))
            return double.NaN;

        double max = Math.Max(x, y);
        if (max == 0.0)
            return 0.0;

        double ratio = Math.Min(x, y) / max;
        return max * Math.Sqrt(1.0 + ratio * ratio);
    }

    internal static double Log2(double value)
        => Math.Log(value, 2.0);

    internal static double Clamp(double value, double min, double max) {
        if (min > max)
            throw new ArgumentException("Minimum cannot exceed maximum.");

        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
