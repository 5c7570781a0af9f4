using System.Collections.Generic;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 参考线在求解器中的表达。与 <see cref="SolverLine"/> 的数学行为完全一致（4 个参数），
    /// 求解器把两个端点视为有限线段参与约束求解。
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///     <item>作为 <see cref="SolverLine"/> 的类型标识，用于区分求解器问题里的实体种类。</item>
    ///     <item>P1/P2 参数直接复用内含线的参数，不另加参数。</item>
    ///     <item>EvalEndpoint / EvalEndpointJacobian 直接转发到内含 <see cref="SolverLine"/>，角色分派逻辑
    ///     只维护一份。</item>
    /// </list>
    /// </remarks>
    public sealed class SolverReferenceLine : ISketchEntity
    {
        private readonly SolverLine _inner;

        public Parameter P1X => _inner.P1X;
        public Parameter P1Y => _inner.P1Y;
        public Parameter P2X => _inner.P2X;
        public Parameter P2Y => _inner.P2Y;

        /// <summary>
        /// This is the inner line's own list, so the column order is exactly SolverLine's: P1X,
        /// P1Y, P2X, P2Y.
        /// </summary>
        public IReadOnlyList<Parameter> Parameters => _inner.Parameters;

        /// <summary>构造 SolverReferenceLine。</summary>
        /// <param name="p1x">线的起点 X。</param>
        /// <param name="p1y">线的起点 Y。</param>
        /// <param name="p2x">线的终点 X。</param>
        /// <param name="p2y">线的终点 Y。</param>
        /// <param name="name">可选实体命名。</param>
        public SolverReferenceLine(double p1x, double p1y, double p2x, double p2y, string name = null)
        {
            // The name is passed through, so the parameters get the same ".P1X"-style names as a
            // plain line. Only the type tells the two apart.
            _inner = new SolverLine(p1x, p1y, p2x, p2y, name);
        }

        public void EvalEndpoint(EndpointRole role, out double x, out double y)
            => _inner.EvalEndpoint(role, out x, out y);

        /// <summary>
        /// Forwarding keeps clearing, role checks and index layout identical to SolverLine.
        /// </summary>
        public void EvalEndpointJacobian(EndpointRole role, double[] dxdParam, double[] dydParam)
            => _inner.EvalEndpointJacobian(role, dxdParam, dydParam);

        public override string ToString()
        {
            return $"RefLine(({P1X.Value:G4},{P1Y.Value:G4})→({P2X.Value:G4},{P2Y.Value:G4}))";
        }
    }
}
