/*
 * Models a line segment for the solver with four free coordinate parameters, two for each
 * endpoint. EvalEndpoint reads the start or end point straight from them. EvalEndpointJacobian
 * writes unit derivatives at the indices given by the parameter array, so constraints can treat a
 * line like any other ISketchEntity. Only Start and End are supported; any other role throws.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 线在求解器中的表达。参数：p1x、p1y、p2x、p2y（共 4 个参数）。
    ///
    /// <list type="bullet">
    ///     <item>线段的起点 = (p1x, p1y)，终点 = (p2x, p2y)。</item>
    ///     <item>四个自由度对应于 2D 平面上两个点的 (x, y) 坐标。</item>
    /// </list>
    /// </summary>
    public sealed class SolverLine : ISketchEntity
    {
        private readonly Parameter[] _parameters;

        /// <summary>直线的起点 X。</summary>
        public Parameter P1X { get; }
        /// <summary>直线的起点 Y。</summary>
        public Parameter P1Y { get; }
        /// <summary>直线的终点 X。</summary>
        public Parameter P2X { get; }
        /// <summary>直线的终点 Y。</summary>
        public Parameter P2Y { get; }

        public IReadOnlyList<Parameter> Parameters => _parameters;

        /// <summary>以 Free 参数构造线。</summary>
        public SolverLine(double p1x, double p1y, double p2x, double p2y, string name = null)
        {
            // Each coordinate gets its own Parameter, and the entity name becomes a prefix when
            // one is given, such as "L1.P1X".
            P1X = new Parameter(p1x, ParameterKind.Free, name != null ? name + ".P1X" : null);
            P1Y = new Parameter(p1y, ParameterKind.Free, name != null ? name + ".P1Y" : null);
            P2X = new Parameter(p2x, ParameterKind.Free, name != null ? name + ".P2X" : null);
            P2Y = new Parameter(p2y, ParameterKind.Free, name != null ? name + ".P2Y" : null);

            // The index order 0 P1X, 1 P1Y, 2 P2X, 3 P2Y must match the indices written in
            // EvalEndpointJacobian.
            _parameters = new Parameter[] { P1X, P1Y, P2X, P2Y };
        }

        /// <summary>端点求值。</summary>
        public void EvalEndpoint(EndpointRole role, out double x, out double y)
        {
            switch (role)
            {
                case EndpointRole.Start:
                    x = P1X.Value;  y = P1Y.Value; break;
                case EndpointRole.End:
                    x = P2X.Value;  y = P2Y.Value; break;
                default:
                    // A segment has no center here, so Center and any other role throw instead of
                    // returning a point.
                    throw new ArgumentException($"SolverLine does not support endpoint role {role}");
            }
        }

        /// <summary>
        /// Jacobian：∂x/∂param、∂y/∂param。
        /// Start → 对 P1X、P1Y 的偏导是 1；End → 对 P2X、P2Y 的偏导是 1。其余项为零。
        /// </summary>
        public void EvalEndpointJacobian(EndpointRole role, double[] dxdParam, double[] dydParam)
        {
            // Clearing matters because buffers are reused: after a Start call index 0 holds 1, and
            // without the reset an End call would leave it there.
            Array.Clear(dxdParam, 0, dxdParam.Length);
            Array.Clear(dydParam, 0, dydParam.Length);

            switch (role)
            {
                case EndpointRole.Start:
                    // Each coordinate depends only on its own parameter, so a single 1 per buffer
                    // is the whole derivative.
                    dxdParam[0] = 1;  // P1X
                    dydParam[1] = 1;  // P1Y
                    break;
                case EndpointRole.End:
                    dxdParam[2] = 1;  // P2X
                    dydParam[3] = 1;  // P2Y
                    break;
                default:
                    throw new ArgumentException($"SolverLine does not support endpoint role {role}");
            }
        }

        public override string ToString()
        {
            // Shows both endpoints to four significant digits.
            return $"Line(({P1X.Value:G4},{P1Y.Value:G4})→({P2X.Value:G4},{P2Y.Value:G4}))";
        }
    }
}
