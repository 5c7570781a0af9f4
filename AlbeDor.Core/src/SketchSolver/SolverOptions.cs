namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 求解器配置选项（纯数据结构）
    /// </summary>
    /// <remarks>
    /// <para>ISolveAlgorithm 使用本类的参数控制求解行为，每个求解器可解释/忽略特定字段。</para>
    /// <para>LMSolver 使用全部字段。</para>
    /// </remarks>
    /// <example>
    /// <code>
    /// // 创建默认选项
    /// var options = new SolverOptions();
    ///
    /// // 自定义迭代上限和残差容差
    /// var options = new SolverOptions
    /// {
    ///     MaxIterations = 200,
    ///     ResidualTolerance = 1e-10,
    ///     VerboseDiagnostics = true
    /// };
    ///
    /// // 带全量诊断日志的调试模式
    /// var debugOptions = new SolverOptions
    /// {
    ///     VerboseDiagnostics = true  // 底层日志输出到 Diagnostics
    /// };
    /// </code>
    /// </example>
    public sealed class SolverOptions
    {
        /// <summary>最大迭代次数（超时停机条件的上限，默认 100）</summary>
        public int MaxIterations { get; set; } = 100;

        /// <summary>等式残差 ||F||₂ 收敛阈值（降至此值以下判定已收敛，默认 1e-9）</summary>
        public double ResidualTolerance { get; set; } = 1e-9;

        /// <summary>步长 ||Δp||₂ 停滞阈值（降至此值以下判定步长已无进展，默认 1e-12）</summary>
        public double StepTolerance { get; set; } = 1e-12;

        /// <summary>梯度 |∇(||F||²)|∞ 局部最优阈值（降至此值以下判定已达局部最优，默认 1e-12）</summary>
        public double GradientTolerance { get; set; } = 1e-12;

        /// <summary>LM 初始阻尼系数 λ₀（默认 1e-3）。影响初始迭代步长大小和收敛速度</summary>
        public double InitialLambda { get; set; } = 1e-3;

        /// <summary>是否输出详细求解日志（含每轮迭代的误差、步长）到 SolveResult.Diagnostics</summary>
        public bool VerboseDiagnostics { get; set; }
    }
}
