using System;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// Levenberg-Marquardt 草图求解算法实现
    /// </summary>
    /// <remarks>
    /// <para><b>LM 梯度下降算法原理：</b></para>
    /// <para>给定 m 个等式剩余 F(p) = [f₁(p), ..., fₘ(p)]ᵀ，求 n 维参数 p 使得</para>
    /// <code> minimize ||F(p)||² = Σᵢ fᵢ²(p)</code>
    /// <para>其中 p = [p₁, p₂, ..., pₙ]ᵀ 为参数向量，fᵢ 为等式剩余。</para>
    ///
    /// <para><b>算法步骤（每轮迭代）：</b></para>
    /// <list type="number">
    ///   <item><description><b>计算雅可比矩阵：</b> J = ∂F/∂p，由所有等式剩余对参数的一阶偏导组成（m×n）。</description></item>
    ///   <item><description><b>计算梯度：</b> g = Jᵀ·F，其反方向为能量下降最快方向。</description></item>
    ///   <item><description><b>构造 Hessian 近似（含阻尼）：</b>
    ///     H = JᵀJ + λ·diag(JᵀJ)
    ///     其中 λ 为阻尼系数（LM 核心）。λ→0 时收敛等同高斯-牛顿法（快但不稳定），
    ///     λ→∞ 时退化为梯度下降法（稳定但慢）。</description></item>
    ///   <item><description><b>求解线性系统：</b> H·Δp = −g（LDLᵀ 分解）。</description></item>
    ///   <item><description><b>尝试当前步长：</b> 更新 p ← p + Δp（全步长）。</description></item>
    ///   <item><description><b>计算新能量 E_new = ||F||²，求增益比 ρ = 实际下降 / 预测下降：</b></description></item>
    ///   <item><description>
    ///     a) ρ &gt; 0：接受步长，λ ← λ·max(1/3, 1−(2ρ−1)³)，ν ← 2。
    ///        若 ||F|| &lt; ResidualTolerance，则收敛退出。
    ///     b) ρ ≤ 0：拒绝步长，p ← p_backup 回退参数，λ ← λ·ν 增大阻尼，ν ← 2ν，重新进行下一轮。
    ///   </description>
    ///   </item>
    /// </list>
    ///
    /// <para><b>收敛判据（4 个）：</b></para>
    /// <list type="bullet">
    ///   <item><term>能量值 |F| &lt; ResidualTolerance</term><description>等式残差已降至 1e-9（默认），系统"满足"了等式约束。</description></item>
    ///   <item><term>梯度值 |g|_max &lt; GradientTolerance</term><description>达到局部最优。若此收敛时能量也很小，说明全局最优；
    ///     若能量仍大，则陷入局部最优（如过约束的代数极小值区域）。</description></item>
    ///   <item><term>步长值 |Δp| &lt; StepTolerance</term><description>参数变化极小，无法进一步优化。若能量 &lt; ResidualTolerance 则成功，否则判定为过约束或停滞。</description></item>
    ///   <item><term>最大迭代次数 MaxIterations</term><description>超时机制，防止病态约束导致死循环。</description></item>
    /// </list>
    ///
    /// <para><b>性能剖面：</b></para>
    /// <para>单轮迭代耗时由三部分主导：雅可比组装、归一方程矩阵相乘 O(m·n²)、LDLᵀ 分解 O(n³/3)。</para>
    /// </remarks>
    public sealed class LMSolver : ISolveAlgorithm
    {
        /// <summary>执行 LM 迭代求解</summary>
        /// <param name="context">求解器上下文（包含所有自由参数和约束）</param>
        /// <param name="options">求解选项（容差、迭代上限、初始阻尼）</param>
        /// <returns>求解结果（收敛状态、迭代次数、最终能量值等）</returns>
        /// <example>
        /// <code>
        /// var context = new SolverContext();
        /// // ... 添加实体和约束到 context ...
        ///
        /// var solver = new LMSolver();
        /// var opts = new SolverOptions { MaxIterations = 200, ResidualTolerance = 1e-10 };
        /// var result = solver.Solve(context, opts);
        ///
        /// if (result.Status == SolveStatus.Converged)
        ///     Console.WriteLine($"收敛！残差 = {result.FinalError}");
        /// </code>
        /// </example>
        public SolveResult Solve(SolverContext context, SolverOptions options)
        {
            var result = new SolveResult();
            if (options == null)
            {
                options = new SolverOptions();
            }

            // With no free parameters or no equations, the Jacobian would have zero width or
            // height, so the method returns Empty before allocating anything.
            int paramCount = context.FreeParameterCount;
            int equationCount = context.EquationCount;
            if (paramCount == 0 || equationCount == 0)
            {
                result.Status = SolveStatus.Empty;
                result.Diagnostics.Add(
                    $"[LM] Empty problem: parameters={paramCount}, equations={equationCount}");
                return result;
            }

            // ---- 工作缓冲区（避免每轮分配新数组）----
            var residuals = new double[equationCount];       // F(p) 等式残差向量 (m)
            // This buffer holds the trial residuals. When a step is accepted it is swapped with
            // residuals, so both arrays keep being reused.
            var backupResiduals = new double[equationCount]; // F(p+Δp) 步长尝试后的新残差（用于能量对比）
            var backupParam = new double[paramCount];        // 参数备份（用于步长接受/拒绝）
            var step = new double[paramCount];               // 步长 Δp (n)
            var gradient = new double[paramCount];           // 梯度 g = Jᵀ·F (n)

            // 雅可比矩阵 J（m×n）
            var jacobian = new double[equationCount, paramCount];

            // Hessian 近似矩阵：JᵀJ + λ·diag(JᵀJ)，大小为 n×n（原地用于 LDLᵀ 分解）
            var hessian = new double[paramCount, paramCount];

            // The undamped diagonal is saved before AddDamping overwrites it, because the
            // prediction of ρ needs the same scaling.
            var diagJtJ = new double[paramCount]; // JᵀJ 矩阵的对角元素（后续 AddDamping 会直接读取）

            // ---- Step 1: 计算初始残差能量 E_0 = ||F(p_0)||² ----
            context.ComputeResiduals(residuals);
            var squaredNorm = SquaredNorm(residuals); // 能量 E = ||F||²
            result.InitialError = Math.Sqrt(squaredNorm);

            // If the starting point already meets the tolerance, no iteration is run and
            // Iterations is 0.
            if (result.InitialError < options.ResidualTolerance)
            {
                result.Status = SolveStatus.Converged;
                result.FinalError = Math.Sqrt(squaredNorm);
                result.Iterations = 0;
                return result;
            }

            double lambda = options.InitialLambda; // 初始阻尼系数 λ₀（默认 1e−3）
            double nu = 2.0;                       // 阻尼缩放因子 ν = 2

            // Only consecutive failures count; the counter resets after any successful solve.
            int consecutiveDecompositionFailures = 0;

            var paramBuffer = new double[paramCount]; // 参数工作缓冲区

            // ---- LM 迭代主循环 ----
            for (int iter = 1; iter <= options.MaxIterations; iter++)
            {
                // ============================================================
                // Step 2: 计算雅可比矩阵 J (m×n)
                // ============================================================
                // 每个约束贡献的雅可比子矩阵形状见各约束类的 FillJacobian 文档。
                context.ComputeJacobian(jacobian);

                // ============================================================
                // Step 3: 计算 JᵀJ 矩阵及梯度 g=Jᵀ·F
                // ============================================================
                ComputeJtJ(jacobian, hessian, equationCount, paramCount);
                for (int i = 0; i < paramCount; i++)
                {
                    // This copy must be taken before AddDamping, because LdltSolver then factors
                    // the hessian in place and destroys its diagonal.
                    diagJtJ[i] = hessian[i, i]; // 用于 AddDamping 的比例缩放
                }
                // 梯度 = Jᵀ·F（后续取反后进入求解器）
                ComputeGradient(jacobian, residuals, gradient, equationCount, paramCount);

                // ============================================================
                // Step 4a: 梯度收敛检查（四判据之一）
                // |g_max|<1e-12 → 局部最优终止
                // 判据不同返回 Converged / Underdetermined / OverConstrained
                // ============================================================
                double gradientMax = MaxAbs(gradient);
                // The residuals here belong to the accepted parameters. A rejected step rolls back
                // both the parameters and, since the buffers are not swapped, the residuals, so
                // the gradient is always consistent.
                if (gradientMax < options.GradientTolerance)
                {
                    // A small gradient together with a large residual is reported as
                    // Underdetermined when there are fewer equations than parameters, and as
                    // OverConstrained otherwise.
                    result.Status = Math.Sqrt(squaredNorm) < options.ResidualTolerance
                        ? SolveStatus.Converged
                        : (equationCount < paramCount
                            ? SolveStatus.Underconstrained
                            : SolveStatus.Overconstrained);
                    result.FinalError = Math.Sqrt(squaredNorm);
                    // The Jacobian for this iteration has been computed, but no step was taken, so
                    // the count reports iter − 1.
                    result.Iterations = iter - 1;
                    if (options.VerboseDiagnostics)
                    {
                        result.Diagnostics.Add(
                            $"[LM] Gradient converged at iter {iter - 1}: |g|_max={gradientMax:E3}");
                    }
                    return result;
                }

                // ============================================================
                // Step 4b: 对角阻尼 H = JᵀJ + λ·diag(JᵀJ)
                // 保证 JᵀJ 对角元素非零，避免奇异矩阵
                // ============================================================
                AddDamping(hessian, diagJtJ, lambda, paramCount);

                // 右端向量 −g 写入 step（求解后被覆盖为 Δp）
                Negate(gradient, step, paramCount);

                // ============================================================
                // Step 4c: 求解线性系统 HΔp = -g（LDLᵀ 分解）
                // 失败则增大阻尼，连续失败超过 10 次中止
                // ============================================================
                if (!LdltSolver.Solve(hessian, step, paramCount))
                {
                    // On a failed factorisation the parameters have not been touched yet. The next
                    // iteration recomputes an identical JᵀJ and tries again with λ ten times
                    // larger.
                    lambda *= 10.0; // Increase damping ×10
                    consecutiveDecompositionFailures++;
                    // The check uses > 10, so the 11th consecutive failure is the one that aborts.
                    if (consecutiveDecompositionFailures > 10)
                    {
                        result.Status = SolveStatus.FailedToConverge;
                        result.FinalError = Math.Sqrt(squaredNorm);
                        result.Iterations = iter;
                        result.Diagnostics.Add(
                            "[LM] LDL^T decomposition failed 10 times, aborting");
                        return result;
                    }
                    if (options.VerboseDiagnostics)
                    {
                        result.Diagnostics.Add(
                            $"[LM] iter {iter}: decomposition failed, λ→{lambda:E3}");
                    }
                    continue;
                }

                // Only consecutive failures count; the counter resets after any successful solve.
                consecutiveDecompositionFailures = 0;

                // ============================================================
                // Step 5: 计算步长 ||Δp||
                // ============================================================
                var stepNorm = Math.Sqrt(SquaredNorm(step)); // |Δp|
                // FinalStepNorm records the step that was attempted, even if that step is later
                // rejected.
                result.FinalStepNorm = stepNorm;

                // ============================================================
                // Step 6: 备份当前参数 p_backup ← p（尝试步长前）
                // ============================================================
                context.GetParameterValues(backupParam);

                // ============================================================
                // Step 7: 应用全步长 α=1（p ← p + Δp）
                // 注意：本实现直接取 α=1（Newton 型步长），
                //       而非典型 Armijo 线搜索的 α<1 回退搜索。
                // ============================================================
                ApplyStep(context, backupParam, step, paramCount, paramBuffer);

                // ============================================================
                // Step 8: 计算新残差能量 E_new
                // ============================================================
                context.ComputeResiduals(backupResiduals);
                // For each constraint, the trial residuals are evaluated at p + Δp.
                var newSquaredNorm = SquaredNorm(backupResiduals); // E_new = ||F(p+Δp)||²

                // ============================================================
                // Step 9: 计算预测能量下降 vs 实际能量下降，判断步长接受性
                // 比率 ρ = 实际下降 / 预测下降
                //   ρ > 0 → 接受步长：λ ← λ·max(1/3, 1−(2ρ−1)³)，ν ← 2
                //   ρ ≤ 0 → 拒绝步长：λ ← λ·ν，ν ← 2ν
                // ============================================================
                AddDiagScaled(diagJtJ, step, lambda, paramCount, paramBuffer);

                // The predicted reduction is ½·Δpᵀ(λ·D·Δp − g), where D is max(diag JᵀJ, 1). This
                // holds because Δp solves (JᵀJ + λD)Δp = −g.
                var predictedReduction = 0.5 * DotProduct(step, paramBuffer, paramCount)
                                       - 0.5 * DotProduct(step, gradient, paramCount);

                // 实际能量下降量
                var energyReduction = 0.5 * (squaredNorm - newSquaredNorm);

                // 预测有效性比值
                var rho = predictedReduction > 1e-18
                    ? energyReduction / predictedReduction
                    : 0.0;

                // A non-positive predicted reduction forces ρ to 0, so the step is rejected.
                if (rho > 0)
                {
                    // ---- 步长接受（ρ > 0）：能量下降 ----
                    squaredNorm = newSquaredNorm;           // E_new
                    // The arrays are swapped instead of copied, so the accepted residuals become
                    // the current ones without any allocation.
                    var tmp = residuals;                    // 交换残差缓冲区
                    residuals = backupResiduals;
                    backupResiduals = tmp;

                    // 阻尼统计：ρ 接近 1 说明预测精确，可大幅减小 λ
                    var clampedRho = 1.0 - (2 * rho - 1) * (2 * rho - 1) * (2 * rho - 1);
                    // Clamping the factor at 1/3 means λ shrinks by at most a factor of three per
                    // accepted step. For ρ = 1 the factor 1 − 1 = 0 is raised to 1/3; for ρ = 0.5
                    // the factor is 1, so λ stays the same.
                    if (clampedRho < 1.0 / 3.0)
                    {
                        clampedRho = 1.0 / 3.0; // 缩放因子下限 1/3
                    }
                    // λ is kept at or above 1e-12 so the damping never disappears completely.
                    lambda = Math.Max(lambda * clampedRho, 1e-12); // λ 下限防止数值不稳定
                    nu = 2.0;

                    // 能量 < ResidualTolerance(1e-9) → 收敛终止
                    if (Math.Sqrt(squaredNorm) < options.ResidualTolerance)
                    {
                        result.Status = SolveStatus.Converged;
                        result.FinalError = Math.Sqrt(squaredNorm);
                        result.Iterations = iter;
                        if (options.VerboseDiagnostics)
                        {
                            result.Diagnostics.Add(
                                $"[LM] Converged at iter {iter}: |r|={result.FinalError:E3}");
                        }
                        return result;
                    }

                    // |Δp| < 1e-12 → 步长收敛，判断是收敛还是过约束
                    if (stepNorm < options.StepTolerance)
                    {
                        // Reaching this point means the residual check above failed, so this
                        // branch effectively always gives OverConstrained.
                        result.Status = Math.Sqrt(squaredNorm) < options.ResidualTolerance
                            ? SolveStatus.Converged
                            : SolveStatus.Overconstrained;
                        result.FinalError = Math.Sqrt(squaredNorm);
                        result.Iterations = iter;
                        if (options.VerboseDiagnostics)
                        {
                            result.Diagnostics.Add(
                                $"[LM] Step converged at iter {iter}: |Δp|={stepNorm:E3}");
                        }
                        return result;
                    }

                    if (options.VerboseDiagnostics)
                    {
                        result.Diagnostics.Add(
                            $"[LM] iter {iter}: |r|={Math.Sqrt(squaredNorm).ToString("E3", System.Globalization.CultureInfo.InvariantCulture)}, "
                            + $"|Δp|={stepNorm.ToString("E3", System.Globalization.CultureInfo.InvariantCulture)}, "
                            + $"λ={lambda.ToString("E3", System.Globalization.CultureInfo.InvariantCulture)}");
                    }
                }
                else
                {
                    // ---- 步长拒绝（ρ ≤ 0）：能量上升，参数回退 ----
                    context.SetParameterValues(backupParam); // p ← p_backup（回退全步长）

                    // 增大阻尼（λ × ν）收缩步长，增大 ν 加速 λ 增长
                    lambda = Math.Min(lambda * nu, 1e12); // λ 上限
                    // ν doubles on every consecutive rejection, so λ grows geometrically until it
                    // reaches the 1e12 cap. ν goes back to 2 on the next accepted step.
                    nu *= 2.0;

                    if (options.VerboseDiagnostics)
                    {
                        result.Diagnostics.Add(
                            $"[LM] iter {iter}: step rejected, λ→{lambda:E3}, ν→{nu:E3}");
                    }

                    // 无进展（|Δp| < 1e-12）→ 过约束或停滞判定
                    if (stepNorm < options.StepTolerance)
                    {
                        // On a rejected tiny step, more equations than parameters points to
                        // OverConstrained; otherwise the solve is reported as Stalled.
                        result.Status = equationCount > paramCount
                            ? SolveStatus.Overconstrained
                            : SolveStatus.FailedToConverge;
                        result.FinalError = Math.Sqrt(squaredNorm);
                        result.Iterations = iter;
                        return result;
                    }
                }
            }

            // 跳出循环 → 迭代次数达到上限
            result.Status = SolveStatus.FailedToConverge;
            result.FinalError = Math.Sqrt(squaredNorm);
            // Iterations reports MaxIterations here, including any iterations spent on failed
            // factorisations.
            result.Iterations = options.MaxIterations;
            result.Diagnostics.Add(
                $"[LM] Max iterations reached, |r|={result.FinalError:E3}");
            return result;
        }

        #region 私有方法

        /// <summary>
        /// 计算雅可比矩阵的转置与雅可比矩阵的乘积：H = JᵀJ
        /// </summary>
        /// <remarks>
        /// <para>实现策略：仅计算上三角部分，再利用对称性复制到下三角（减少一半计算量）。</para>
        /// </remarks>
        private static void ComputeJtJ(double[,] jacobian, double[,] hessian, int m, int n)
        {
            // Only entries with i ≥ j are computed and each is mirrored, so the matrix stays
            // exactly symmetric, which LdltSolver relies on.
            for (int j = 0; j < n; j++)
            {
                for (int i = j; i < n; i++)
                {
                    double sum = 0;
                    for (int k = 0; k < m; k++)
                    {
                        sum += jacobian[k, j] * jacobian[k, i];
                    }
                    hessian[j, i] = sum;
                    hessian[i, j] = sum; // 利用对称性
                }
            }
        }

        /// <summary>
        /// 计算梯度向量 g = Jᵀ·F = ∇(||F||²) / 2
        /// </summary>
        private static void ComputeGradient(
            double[,] jacobian, double[] residuals, double[] gradient, int m, int n)
        {
            for (int i = 0; i < n; i++)
            {
                double sum = 0;
                for (int k = 0; k < m; k++)
                {
                    sum += jacobian[k, i] * residuals[k];
                }
                gradient[i] = sum;
            }
        }

        /// <summary>
        /// 在 H 对角线上注入 Marquardt 比例阻尼：H_ii = (JᵀJ)_ii + λ·max((JᵀJ)_ii, 1)
        /// </summary>
        /// <remarks>
        /// <para>保证 H 在对角占优条件下始终可逆（λ > 0 时）。</para>
        /// <para>当 gradient 在该参数方向上为零时，λ 为阻尼梯度方向的唯一来源。</para>
        /// </remarks>
        private static void AddDamping(double[,] hessian, double[] diagJtJ, double lambda, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Using at least 1 as the scale still adds damping to parameters whose Jacobian
                // column is zero. Without it those pivots would be zero and the factorisation
                // would fail.
                var scale = Math.Max(diagJtJ[i], 1.0);   // 比例因子，防止对角接近零时失效
                hessian[i, i] = diagJtJ[i] + lambda * scale;
            }
        }

        /// <summary>平坦值向量的平方欧几里得范数（能量）</summary>
        private static double SquaredNorm(double[] v)
        {
            double sum = 0;
            for (int i = 0; i < v.Length; i++)
            {
                sum += v[i] * v[i];
            }
            return sum;
        }

        /// <summary>向量的最大绝对值（梯度无穷范数）</summary>
        private static double MaxAbs(double[] v)
        {
            double max = 0;
            for (int i = 0; i < v.Length; i++)
            {
                var abs = Math.Abs(v[i]);
                if (abs > max) max = abs;
            }
            return max;
        }

        /// <summary>取反：dst[i] = -src[i]</summary>
        private static void Negate(double[] src, double[] dst, int n)
        {
            for (int i = 0; i < n; i++)
            {
                dst[i] = -src[i];
            }
        }

        /// <summary>向量内积 a·b = Σaᵢbᵢ</summary>
        private static double DotProduct(double[] a, double[] b, int n)
        {
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                sum += a[i] * b[i];
            }
            return sum;
        }

        /// <summary>缩放向量：result[i] = scale * max(diag[i], 1) * x[i]，结果写入 result</summary>
        /// <remarks>仅用于预测下降量计算 ρ，缩放因子与 AddDamping 一致。</remarks>
        private static void AddDiagScaled(double[] diag, double[] x, double scale, int n, double[] result)
        {
            for (int i = 0; i < n; i++)
            {
                result[i] = scale * Math.Max(diag[i], 1.0) * x[i];
            }
        }

        /// <summary>应用参数步长：p_new = p_backup + Δp，并更新 context 中的自由变量</summary>
        private static void ApplyStep(SolverContext context, double[] backup, double[] step, int n, double[] buffer)
        {
            for (int i = 0; i < n; i++)
            {
                // The step is added to the backup rather than to the current values, so the result
                // is always a single step from p.
                buffer[i] = backup[i] + step[i]; // 使用工作缓冲区，避免 ApplyStep 内部分配
            }
            context.SetParameterValues(buffer);
        }

        #endregion
    }
}
