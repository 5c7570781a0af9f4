using System;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// LDL^T 分解求解器（对称正定矩阵 A=LDL^T 分解）
    /// </summary>
    /// <remarks>
    /// <para>计算复杂度：O(n³/3)，n 为参数数量。</para>
    /// <para>前置条件：A 为对称正定矩阵（LM 的 JᵀJ + λ·diag(JᵀJ) 满足此条件）。</para>
    /// <para>求解 Ax = b 分三步完成：先分解 A = L·D·Lᵀ，再前向替换求 L·y = Pb，最后后向替换求 Lᵀ·x = D⁻¹y。</para>
    /// </remarks>
    internal static class LdltSolver
    {
        /// <summary>奇异值阈值：若对角元素绝对值低于此阈值则判定为奇异</summary>
        private const double PivotTolerance = 1e-14;

        /// <summary>
        /// 求解线性方程组 A·x = b（LDL^T 分解）
        /// </summary>
        /// <param name="A">n×n 对称正定矩阵（将被原地分解，调用方需自行备份）</param>
        /// <param name="b">长度为 n 的右端向量（求解后被覆盖为解向量 x）</param>
        /// <param name="n">矩阵维度</param>
        /// <returns>true=求解成功，false=矩阵奇异（退化配置或参数数量大于等式数量时会出现）</returns>
        /// <example>
        /// <code>
        /// // 求解 2x2 系统: [4 1; 1 3] * x = [1; 2]
        /// var A = new double[2, 2] { { 4, 1 }, { 1, 3 } };
        /// var b = new double[2] { 1, 2 };
        /// bool ok = LdltSolver.Solve(A, b, 2);
        /// // b 现在包含解向量 x
        /// </code>
        /// </example>
        public static bool Solve(double[,] A, double[] b, int n)
        {
            // ---- 第一步：A = L·D·Lᵀ 分解 ----
            // 计算顺序：依次计算左下三角矩阵 L、对角矩阵 D 的对角元素及列，
            // 复杂度 O(n³/3)，该分解不做行交换。
            for (int i = 0; i < n; i++)
            {
                // 1a. 计算对角元素 D[i,i] = A[i,i] − Σ(k=0..i-1) A[i,k]² · D[k,k]
                //     D = diag(d₀, d₁, ..., dₙ₋₁)
                double diagSum = A[i, i];
                // The strict lower triangle of A already holds L values from earlier columns, and
                // the diagonal holds D values from earlier rows. The matrix is therefore read and
                // overwritten in place.
                for (int k = 0; k < i; k++)
                {
                    diagSum -= A[i, k] * A[i, k] * A[k, k]; // A[i,k]·sk·dk·sk = A[i,k]²·dk
                }
                A[i, i] = diagSum; // 原地保存 D[i,i]

                // D[i,i] is used as a divisor both here and in the scaling step, so the method
                // stops before dividing by a near-zero pivot. When it returns false, A has already
                // been partly overwritten.
                if (Math.Abs(diagSum) < PivotTolerance)
                {
                    return false; // 奇异矩阵：该主元过小，消元将导致数值退化
                }

                // 1b. 计算第 i 列：L[j,i] = (A[j,i] − Σ(k=0..i-1) A[j,k] · D[k,k] · A[i,k]) / D[i,i]
                for (int j = i + 1; j < n; j++)
                {
                    // Only the lower triangle and the diagonal are read. Entries above the
                    // diagonal are ignored, so only the lower half of A needs to be filled.
                    double rowSum = A[j, i];
                    for (int k = 0; k < i; k++)
                    {
                        rowSum -= A[j, k] * A[k, k] * A[i, k];
                    }
                    A[j, i] = rowSum / diagSum; // 原地保存 L[j,i]
                }
            }

            // ---- 第二步：前向替换求解 Ly = Pb ----
            // Pb 即右端向量 b 本身（单位置换矩阵 P=I），L 的对角元素为 1。
            // 复杂度 O(n²/2)。
            for (int i = 0; i < n; i++)
            {
                // The unit diagonal of L means no division is needed here. The values y overwrite
                // b.
                double sum = b[i];
                for (int k = 0; k < i; k++)
                {
                    sum -= A[i, k] * b[k];
                }
                b[i] = sum; // y[i]
            }

            // ---- 第三步：缩放求解 DLᵀx = y ----
            // 将 y 除以对应 D[i,i] 的对角元素（D 在第一步已原地保存于 A 的对角位置）。
            for (int i = 0; i < n; i++)
            {
                // This step must come after forward substitution and before back substitution.
                b[i] /= A[i, i]; // y[i] / D[i,i]
            }

            // ---- 后向替换求解 Lᵀx = y' ----
            // Lᵀ 为单位上三角矩阵（对角为 1），复杂度 O(n²/2)。
            for (int i = n - 1; i >= 0; i--)
            {
                // L transposed is read from column i of L, i.e. A[k,i] with k > i, so no
                // transposed copy is needed.
                double sum = b[i];
                for (int k = i + 1; k < n; k++)
                {
                    sum -= A[k, i] * b[k];
                }
                b[i] = sum; // x[i]
            }

            return true;
        }
    }
}
