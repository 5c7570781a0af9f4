using System;
using System.Collections.Generic;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 求解器上下文 — 持有所有参数和约束的工作集
    /// </summary>
    /// <remarks>
    /// <para>作为求解器（ISolveAlgorithm）和约束（IConstraint）之间的桥梁。</para>
    /// <para>维护一个自由参数的扁平数组（只包含 Free 类型参数），求解器直接操作该数组。</para>
    /// <para>自由参数按注册顺序分配索引，约束通过索引读取参数值并写入雅可比行。</para>
    /// <para>使用 Span&lt;double&gt; 简化求解器与约束之间的数据封送开销。</para>
    /// </remarks>
    public sealed class SolverContext
    {
        /// <summary>
        /// Index values are positions in this list, so it may only grow. Removing or reordering
        /// entries would invalidate the indices that constraints use.
        /// </summary>
        private readonly List<Parameter> _freeParameters = new List<Parameter>();
        private readonly List<IConstraint> _constraints = new List<IConstraint>();

        /// <summary>
        /// 防止同一参数被多次 RegisterParameter 时重复加入自由参数列表。
        /// EqualityComparer.Default 使用引用相等性比较（参数对象唯一性）。
        /// </summary>
        private readonly HashSet<Parameter> _registeredParameters = new HashSet<Parameter>();

        /// <summary>
        /// The equation count is the sum of each constraint's EquationCount taken when it was
        /// added. If a constraint's count changes later, this total becomes wrong.
        /// </summary>
        private int _equationCount;

        /// <summary>自由参数的只读视图（按注册顺序排列）</summary>
        public IReadOnlyList<Parameter> FreeParameters => _freeParameters;

        /// <summary>已注册的约束只读视图</summary>
        public IReadOnlyList<IConstraint> Constraints => _constraints;

        /// <summary>自由参数数量（n），决定雅可比矩阵的列数和求解向量的长度</summary>
        public int FreeParameterCount => _freeParameters.Count;

        /// <summary>等式总数（m），决定残差向量的长度和雅可比矩阵的行数</summary>
        public int EquationCount => _equationCount;

        /// <summary>
        /// 注册一个实体（展开其所有参数并注册）
        /// </summary>
        /// <param name="entity">实现了 ISketchEntity 的对象（SolverLine/SolverArc/SolverReferenceLine）。
        /// 每个实体的 Parameters 对象会被展开后传给 RegisterParameter。</param>
        /// <exception cref="ArgumentNullException"><paramref name="entity"/> 为 null</exception>
        public void RegisterEntity(ISketchEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            foreach (var p in entity.Parameters)
            {
                RegisterParameter(p);
            }
        }

        /// <summary>
        /// 注册单个参数
        /// </summary>
        /// <param name="param">求解器参数</param>
        /// <exception cref="ArgumentNullException"><paramref name="param"/> 为 null</exception>
        /// <remarks>
        /// <para>Free 类型参数：获得 0-based 索引并加入 _freeParameters 集合（参与求解的扁平向量）。</para>
        /// <para>Constant/Dependent 类型参数：保持 Index = -1，求解器不直接访问。</para>
        /// <para>HashSet.Add 返回是否成功（是否为首次注册），用于防止同一参数被重复注册。</para>
        /// </remarks>
        public void RegisterParameter(Parameter param)
        {
            if (param == null)
                throw new ArgumentNullException(nameof(param));

            // The same Parameter object shared by two entities, such as a common endpoint, is
            // registered only once and keeps a single column.
            if (!_registeredParameters.Add(param))
                return; // 已注册，跳过

            // Kind is read only at registration time. Changing Kind afterwards does not move the
            // parameter into or out of the free list.
            if (param.Kind == ParameterKind.Free)
            {
                param.Index = _freeParameters.Count;
                _freeParameters.Add(param);
            }
            else
            {
                param.Index = -1;
            }
        }

        /// <summary>
        /// 注册约束
        /// </summary>
        /// <param name="constraint">约束对象</param>
        /// <exception cref="ArgumentNullException"><paramref name="constraint"/> 为 null</exception>
        /// <remarks>
        /// <para>EquationCount 通过 += 累加（而非赋值），支持多次调用 AddConstraint 批量注册。</para>
        /// <para>Constraints 按注册顺序存储在 _constraints 列表中，ComputeResiduals/Jacobian 按此顺序逐个调用。</para>
        /// </remarks>
        public void AddConstraint(IConstraint constraint)
        {
            if (constraint == null)
                throw new ArgumentNullException(nameof(constraint));

            _constraints.Add(constraint);
            // Rows are assigned in the order constraints are added, so that order defines row
            // offsets in both the residual vector and the Jacobian.
            _equationCount += constraint.EquationCount;
        }

        /// <summary>
        /// 获取当前所有自由参数值（按索引填充 Span）
        /// </summary>
        /// <param name="values">长度必须 == FreeParameterCount 的跨度。
        /// 注意：Span 不允许越界写入，调用方需确保缓冲区长度足够。</param>
        public void GetParameterValues(Span<double> values)
        {
            // Spans longer than the count are allowed, and only the first n entries are used. A
            // shorter span throws when it is indexed.
            for (int i = 0; i < _freeParameters.Count; i++)
                values[i] = _freeParameters[i].Value;
        }

        /// <summary>
        /// 设置自由参数值（按索引顺序）
        /// </summary>
        /// <param name="values">长度必须 == FreeParameterCount 的只读跨度。</param>
        public void SetParameterValues(ReadOnlySpan<double> values)
        {
            for (int i = 0; i < _freeParameters.Count; i++)
                _freeParameters[i].Value = values[i];
        }

        /// <summary>
        /// 计算所有约束的残差向量 F(p) = [f₁(p), f₂(p), ..., fₘ(p)]ᵀ
        /// </summary>
        /// <param name="residuals">长度必须 == EquationCount 的跨度。</param>
        /// <remarks>
        /// <para>按约束注册顺序依次分发子跨度给各约束的 Evaluate 方法填充。</para>
        /// <para>residuals.Slice(offset, count) 不会越界写入 Span 范围。</para>
        /// </remarks>
        public void ComputeResiduals(Span<double> residuals)
        {
            int offset = 0;
            foreach (var c in _constraints)
            {
                int n = c.EquationCount;
                // The slice throws if the span is shorter than EquationCount, so each constraint
                // writes only within its own rows.
                c.Evaluate(residuals.Slice(offset, n));
                offset += n;
            }
        }

        /// <summary>
        /// 计算雅可比矩阵 J = ∂F/∂p（m×n，m=等式数，n=自由参数数）
        /// </summary>
        /// <param name="jacobian">二维数组，jacobian[m, n]，方法内先清零。</param>
        /// <remarks>
        /// <para>分两步：① 全量清零 O(m×n)；② 依次 FillJacobian 写入各约束的对应子矩阵。</para>
        /// <para>约束只负责填写自己参与的非零项，其余保持零值。</para>
        /// </remarks>
        public void ComputeJacobian(double[,] jacobian)
        {
            // The whole array is cleared, and the dimensions come from the array itself rather
            // than from the counts, so an oversized array is cleared in full.
            int rows = jacobian.GetLength(0); // 等式总数（m）
            int cols = jacobian.GetLength(1); // 自由参数数（n）

            // 全量清零（对非参与约束矩阵置零，避免残留旧值）
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    jacobian[r, c] = 0;

            // 分发到各约束填充对应的子矩阵，各约束只写自己关联的区域
            int equationOffset = 0;
            foreach (var c in _constraints)
            {
                // This offset must advance in the same order as in ComputeResiduals, so that
                // Jacobian rows line up with residual rows.
                c.FillJacobian(jacobian, equationOffset);
                equationOffset += c.EquationCount;
            }
        }
    }
}
