using System.Collections.Generic;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 求解结果
    /// </summary>
    /// <remarks>
    /// <para>由 LMSolver.Solve() 返回，包含本次求解的完整结果信息。</para>
    /// <para>外部根据此结果：</para>
    /// <list type="bullet">
    ///   <item><description>Status == Converged：表示求解成功</description></item>
    ///   <item><description>Iterations：实际迭代轮数（非 MaxIterations）</description></item>
    ///   <item><description>FinalError / FinalStepNorm：最终能量与步长，可用于判断求解质量</description></item>
    ///   <item><description>Diagnostics：底层迭代日志（需 SolverOptions.VerboseDiagnostics=true）</description></item>
    /// </list>
    /// </remarks>
    public sealed class SolveResult
    {
        /// <summary>详细诊断信息列表（迭代历史、步长、阻尼变化等）</summary>
        public List<string> Diagnostics { get; } = new List<string>();

        /// <summary>求解状态（收敛/超时/退化/空问题）</summary>
        public SolveStatus Status { get; set; }

        /// <summary>实际迭代轮数（可能远小于 MaxIterations，如 Converged 时）</summary>
        public int Iterations { get; set; }

        /// <summary>最终残差能量 ||F||₂（收敛时应 &lt; ResidualTolerance = 1e-9）</summary>
        public double FinalError { get; set; }
        /// <summary>初始 ||F(p_0)||₂（求解前的能量，用于估算收敛比例）</summary>
        public double InitialError { get; set; }

        /// <summary>最后一次迭代的步长 ||Δp||₂（下降趋势是判断 Stalled 收敛的关键指标）</summary>
        public double FinalStepNorm { get; set; }
    }
}
