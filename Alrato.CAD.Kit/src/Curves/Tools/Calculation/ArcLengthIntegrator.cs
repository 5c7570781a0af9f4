/*
 * Integrates a non-negative speed function over [start, end] with an adaptive five-point
 * Gauss–Legendre rule. Sample wraps every speed call with a cancellation check, a shared
 * evaluation budget and a finite, non-negative check. Rule estimates one interval from five
 * samples. Recurse compares that estimate with the sum of its two halves, splitting and halving
 * the error budget until they agree.
 */
using System;
using System.Threading;

namespace Alrato.CAD.Kit.Curves.Tools.Calculation;

/// <summary>Adaptive Gauss–Legendre integration for finite non-negative arc-length speeds.</summary>
public static class ArcLengthIntegrator
{
    private const int MaximumDepth = 32;
    private const int MaximumEvaluations = 100_000;

    /// <summary>Integrates a parameter speed over the supplied domain.</summary>
    public static double Integrate(
        Func<double, double> speed,
        double start,
        double end,
        double absoluteError,
        CancellationToken token = default)
    {
        if (speed is null) throw new ArgumentNullException(nameof(speed));
        // A reversed domain is rejected rather than integrated with a negative sign, and a zero or
        // non-finite tolerance is refused.
        if (!Finite(start) || !Finite(end) || end < start || !Finite(absoluteError) || absoluteError <= 0)
            throw new ArgumentOutOfRangeException(nameof(absoluteError));
        // A zero-width domain returns 0 without ever calling speed.
        if (start == end) return 0;

        // The counter is captured by Sample, so the budget covers the whole integration across
        // every recursion level; each Rule call costs five samples.
        int evaluations = 0;
        double Sample(double value)
        {
            token.ThrowIfCancellationRequested();
            if (++evaluations > MaximumEvaluations) throw new ArithmeticException("弧长积分超过十万次采样限制。");
            double result = speed(value);
            if (!Finite(result) || result < 0) throw new ArithmeticException("曲线速度必须是有限非负数。");
            return result;
        }

        double Rule(double a, double b)
        {
            const double c1 = 0.5384693101056831, c2 = 0.906179845938664;
            const double w0 = 0.5688888888888889, w1 = 0.4786286704993665, w2 = 0.2369268850561891;
            // The nodes ±c on [-1, 1] map to middle ± half·c, and the sum is scaled by half. For
            // example, a=0 and b=2 give half=1 and samples at 1, 1±c1 and 1±c2.
            double half = (b - a) / 2, middle = a + half;
            double value = w0 * Sample(middle);
            double delta = half * c1;
            value += w1 * (Sample(middle - delta) + Sample(middle + delta));
            delta = half * c2;
            value += w2 * (Sample(middle - delta) + Sample(middle + delta));
            return half * value;
        }

        double Recurse(double a, double b, double estimate, double error, int depth)
        {
            double middle = a + (b - a) / 2;
            double left = Rule(a, middle), right = Rule(middle, b);
            double difference = left + right - estimate;
            if (!Finite(difference) || !Finite(left) || !Finite(right))
                throw new ArithmeticException("弧长积分超出有限数值范围。");
            // On success the refined two-half sum is returned, not the coarser estimate.
            if (Math.Abs(difference) <= error) return left + right;
            // middle <= a or middle >= b means the interval is too narrow to split further in
            // double precision.
            if (depth >= MaximumDepth || middle <= a || middle >= b)
                throw new ArithmeticException("无法在指定误差内计算弧长。");
            // Each half receives error/2, so a leaf at depth d is held to absoluteError/2^d.
            return Recurse(a, middle, left, error / 2, depth + 1) + Recurse(middle, b, right, error / 2, depth + 1);
        }

        return Recurse(start, end, Rule(start, end), absoluteError, 0);
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
