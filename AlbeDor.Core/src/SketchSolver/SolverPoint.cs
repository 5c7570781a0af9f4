/*
 * Models an isolated point for the solver with two coordinate parameters. Every endpoint role
 * returns the same position, and the Jacobian is the 2×2 identity over X and Y.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 点在求解器中的表达。参数：X、Y。
    /// 孤立点，只有两个自由度；任何端点角色都返回点本身的坐标。
    /// </summary>
    public sealed class SolverPoint : ISketchEntity
    {
        private readonly Parameter[] _parameters;

        /// <summary>点的 X 坐标。</summary>
        public Parameter X { get; }
        /// <summary>点的 Y 坐标。</summary>
        public Parameter Y { get; }

        public IReadOnlyList<Parameter> Parameters => _parameters;

        /// <summary>构造一个点。</summary>
        public SolverPoint(double x, double y, ParameterKind kind = ParameterKind.Free, string name = null)
        {
            // Both coordinates receive the same kind, so this constructor cannot give X and Y
            // different kinds.
            X = new Parameter(x, kind, name != null ? name + ".X" : null);
            Y = new Parameter(y, kind, name != null ? name + ".Y" : null);
            _parameters = new Parameter[] { X, Y };
        }

        /// <summary>构造一个共享已有参数的点。</summary>
        public SolverPoint(Parameter x, Parameter y)
        {
            // Reusing existing Parameter objects makes this point follow whatever else holds those
            // same objects.
            X = x ?? throw new ArgumentNullException(nameof(x));
            Y = y ?? throw new ArgumentNullException(nameof(y));
            _parameters = new Parameter[] { X, Y };
        }

        /// <summary>endpoint evaluation：参数坐标就是端点坐标。</summary>
        public void EvalEndpoint(EndpointRole role, out double x, out double y)
        {
            // The role is ignored, so Start, End or Center all give (X, Y) and nothing throws.
            x = X.Value;
            y = Y.Value;
        }

        /// <summary>
        /// Jacobian：点的坐标直接等于参数值，偏导为 1 或 0。
        /// </summary>
        public void EvalEndpointJacobian(EndpointRole role, double[] dxdParam, double[] dydParam)
        {
            // 不 Clear：本实体只有两个参数，这里直接写全部项
            dxdParam[0] = 1; dxdParam[1] = 0;
            // Only indices 0 and 1 are written, so the buffers need at least two slots; any slots
            // beyond them keep their old values.
            dydParam[0] = 0; dydParam[1] = 1;
        }

        public override string ToString()
        {
            return $"Point({X.Value:G4},{Y.Value:G4})";
        }
    }
}
