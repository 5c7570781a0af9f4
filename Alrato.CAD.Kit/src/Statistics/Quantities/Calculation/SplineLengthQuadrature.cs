/*
 * Computes the arc length of a parametric curve by adaptively integrating a caller-supplied speed
 * function over start to end. Each interval gets a 15-point estimate and an embedded 7-point
 * estimate. If they differ by more than the interval's error budget, the interval is halved, and
 * each half gets half the budget, down to 24 levels. Failure to converge, a non-finite or negative
 * speed, or overflow throws rather than returning an approximation. The token is checked before
 * every speed evaluation.
 */
namespace Alrato.CAD.Kit.Statistics.Quantities.Calculation;

internal static class SplineLengthQuadrature
{
    internal static double Integrate(Func<double, double> speed, double start, double end, double tolerance, CancellationToken token)
    {
        var c = new Context { token = token, speed = speed };
        if (!QuantityRules.Finite(start) || !QuantityRules.Finite(end) || end <= start || !QuantityRules.Finite(tolerance) || tolerance <= 0) throw new ArgumentException("样条参数域或长度容差无效。");
        return Adaptive(start, end, tolerance, MaximumDepth, ref c);
    }
    private const int MaximumDepth = 24;
    // Gauss-Kronrod 15-point rule; the embedded 7-point Gauss rule gives the error estimate.
    static readonly double[] Nodes =
    {
        .991455371120812639206854697526329, .949107912342758524526189684047851,
        .864864423359769072789712788640926, .741531185599394439863864773280788,
        .586087235467691130294144838258730, .405845151377397166906606412076961,
        .207784955007898467600689403773245
    };
    static readonly double[] Kronrod =
    {
        .0229353220105292249637320752215780, .0630920926299785532907006631892042,
        .1047900103222501838398763225560483, .1406532597155259187451895905102379,
        .1690047266392679028265834265985503, .1903505780647854099132564024210137,
        .2044329400752988924141619992346491, .2094821410847278280129991748917143
    };
    static readonly double[] Gauss = { .129484966168869693270611432679082, .279705391489276667901467771423780, .381830050505118944950369775488975, .417959183673469387755102040816327 };

    /// <summary>
    /// This is the only place the speed function is called, so cancellation and speed validity are
    /// checked for every sample.
    /// </summary>
    static double Evaluate(double parameter, ref Context c)
    {
        c.token.ThrowIfCancellationRequested();
        var speed = c.speed(parameter);
        if (!QuantityRules.Finite(speed) || speed < 0) throw new ArgumentException("样条导数无法给出有限速度。");
        return speed;
    }
    static double Adaptive(double a, double b, double budget, int depth, ref Context c)
    {
        // Nodes are mapped to mid ± half × node, so the weighted sums are multiplied by half
        // afterwards to scale from [-1, 1] to [a, b].
        double half = (b - a) / 2, mid = a + half, center = Evaluate(mid, ref c);
        // The last entry of each weight table belongs to the center point, and the loop below adds
        // the symmetric pairs.
        double k = Kronrod[7] * center, g = Gauss[3] * center;
        for (int i = 0; i < Nodes.Length; i++)
        {
            double offset = half * Nodes[i], sum = Evaluate(mid - offset, ref c) + Evaluate(mid + offset, ref c);
            k += Kronrod[i] * sum;
            // Odd-index nodes (1, 3, 5) are the 7-point rule's nodes and use Gauss weights 0, 1,
            // 2. All 15 evaluations therefore serve both estimates.
            if (i % 2 == 1) g += Gauss[(i - 1) / 2] * sum;
        }
        k *= half; g *= half;
        if (!QuantityRules.Finite(k)) throw new ArgumentException("样条长度累计溢出。");
        if (Math.Abs(k - g) <= budget) return k;
        // A midpoint equal to an endpoint means the interval is too small to split further in
        // double precision.
        if (depth == 0 || mid == a || mid == b) throw new ArgumentException("样条长度误差估计未在容差内收敛，未返回近似成功。");
        // Halving the budget for each half keeps the sum of accepted error estimates within the
        // caller's tolerance.
        return Adaptive(a, mid, budget / 2, depth - 1, ref c) + Adaptive(mid, b, budget / 2, depth - 1, ref c);
    }
    /// <summary>
    /// Bundles the token and speed function so every recursive call carries the same ones.
    /// </summary>
    struct Context
    {
        public CancellationToken token;
        public Func<double, double> speed;
    }
}
