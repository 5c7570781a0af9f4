/*
 * Models a circular arc for the solver with five parameters: the center, the radius and two
 * angles. The angles are used in radians by Math.Cos and Math.Sin. EvalEndpoint gives the start
 * point, end point or center from the current values. EvalEndpointJacobian fills the matching
 * partial derivatives, indexed by the order of the parameter array. Constraints call both methods
 * through ISketchEntity, so the layout of that array and of the derivative buffers must agree.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 圆弧在求解器中的表达。参数：cx、cy、半径 r、起始角 a1、终止角 a2；共 5 个参数。
    ///
    ///   Start 端位置 = (cx + r·cos a1, cy + r·sin a1)
    ///   End   端位置 = (cx + r·cos a2, cy + r·sin a2)
    ///   Center        = (cx, cy)
    /// </summary>
    public sealed class SolverArc : ISketchEntity
    {
        private readonly Parameter[] _parameters;

        public Parameter CenterX { get; }
        public Parameter CenterY { get; }
        public Parameter Radius { get; }
        public Parameter StartAngle { get; }
        public Parameter EndAngle { get; }

        public IReadOnlyList<Parameter> Parameters => _parameters;

        /// <summary>构造 SolverArc。</summary>
        public SolverArc(double cx, double cy, double radius,
                         double startAngle, double endAngle,
                         string name = null)
        {
            // Each parameter starts Free, and the name suffix is added only when the arc is given
            // a name.
            CenterX = new Parameter(cx, ParameterKind.Free, name != null ? name + ".CenterX" : null);
            CenterY = new Parameter(cy, ParameterKind.Free, name != null ? name + ".CenterY" : null);
            Radius = new Parameter(radius, ParameterKind.Free, name != null ? name + ".Radius" : null);
            StartAngle = new Parameter(startAngle, ParameterKind.Free, name != null ? name + ".StartAngle" : null);
            EndAngle = new Parameter(endAngle, ParameterKind.Free, name != null ? name + ".EndAngle" : null);

            // This order fixes the derivative indices: 0 cx, 1 cy, 2 r, 3 start angle, 4 end
            // angle.
            _parameters = new Parameter[] { CenterX, CenterY, Radius, StartAngle, EndAngle };
        }

        public void EvalEndpoint(EndpointRole role, out double x, out double y)
        {
            double px = CenterX.Value;
            double py = CenterY.Value;
            double r = Radius.Value;

            switch (role)
            {
                case EndpointRole.Start:
                {
                    double angle = StartAngle.Value;
                    x = px + r * Math.Cos(angle);
                    y = py + r * Math.Sin(angle);
                    break;
                }
                case EndpointRole.End:
                {
                    double angle = EndAngle.Value;
                    x = px + r * Math.Cos(angle);
                    y = py + r * Math.Sin(angle);
                    break;
                }
                case EndpointRole.Center:
                    x = px;  y = py;
                    break;
                default:
                    // Roles other than Start, End and Center are rejected rather than given a
                    // position.
                    throw new ArgumentException($"SolverArc does not support endpoint role {role}");
            }
        }

        /// <summary>
        /// Jacobian：Start/End 位置关于 (cx, cy, r, a1/a2) 的偏导。
        /// 先清零，再写入非零项。
        /// </summary>
        public void EvalEndpointJacobian(EndpointRole role, double[] dxdParam, double[] dydParam)
        {
            // Callers reuse these buffers across calls and roles, so stale entries from an earlier
            // role must be zeroed before only the nonzero terms are written.
            Array.Clear(dxdParam, 0, dxdParam.Length);
            Array.Clear(dydParam, 0, dydParam.Length);

            double r = Radius.Value;

            switch (role)
            {
                case EndpointRole.Start:
                {
                    double angle = StartAngle.Value;
                    double c = Math.Cos(angle);
                    double s = Math.Sin(angle);

                    // Example: r 2 and start angle 0 give ∂x = (1, 0, 1, 0, 0) and ∂y = (0, 1, 0,
                    // 2, 0); the end angle never affects the start point.
                    dxdParam[0] = 1;
                    dxdParam[2] = c;
                    dxdParam[3] = -r * s;

                    dydParam[1] = 1;
                    dydParam[2] = s;
                    dydParam[3] = r * c;
                    break;
                }

                case EndpointRole.End:
                {
                    double angle = EndAngle.Value;
                    double c = Math.Cos(angle);
                    double s = Math.Sin(angle);

                    dxdParam[0] = 1;
                    dxdParam[2] = c;
                    // This matches Start, except that the angle derivative goes to index 4, so
                    // index 3 stays zero.
                    dxdParam[4] = -r * s;

                    dydParam[1] = 1;
                    dydParam[2] = s;
                    dydParam[4] = r * c;
                    break;
                }

                case EndpointRole.Center:
                    // The center depends only on cx and cy; the radius and angle entries stay
                    // zero.
                    dxdParam[0] = 1;
                    dydParam[1] = 1;
                    break;

                default:
                    throw new ArgumentException($"SolverArc does not support endpoint role {role}");
            }
        }

        public override string ToString()
        {
            // G4 keeps four significant digits, so this text is for display and not for restoring
            // exact values.
            return $"Arc(c=({CenterX.Value:G4},{CenterY.Value:G4}), r={Radius.Value:G4}, " +
                   $"a=[{StartAngle.Value:G4}..{EndAngle.Value:G4}])";
        }
    }
}
