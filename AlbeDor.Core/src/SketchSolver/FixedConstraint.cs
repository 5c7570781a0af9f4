/*
 * Pins one endpoint of a sketch entity to a target coordinate in X, Y or both, with one residual
 * per locked axis. The constructor sets the equation count and sizes two derivative buffers to the
 * entity's parameter count. Evaluate writes the weighted offsets from the target. FillJacobian
 * asks the entity for the endpoint's partial derivatives and passes each buffer, with Weight, to
 * ConstraintUtil for its row. Both methods emit X before Y, so residual rows and Jacobian rows
 * line up.
 */
using System;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 固定约束：将某端点固定在指定坐标。可配置只固定 X 或只固定 Y。
    ///
    /// <para><b>方程数</b>：
    /// <list type="bullet">
    ///   <item>fixX 且 fixY → 2 个方程（纯定位线）；</item>
    ///   <item>只 fixX → 1 个方程（端点在指定 X 直线上自由移动）；</item>
    ///   <item>只 fixY → 1 个方程（端点在指定 Y 直线上自由移动）。</item>
    /// </list>
    /// </para>
    ///
    /// <para><b>参数自由度</b>：仅与端点参数相关，不约束其他参数。</para>
    /// </summary>
    public sealed class FixedConstraint : IConstraint
    {
        private readonly EntityEndpoint _endpoint;
        private readonly double _targetX;
        private readonly double _targetY;
        private readonly bool _fixX;
        private readonly bool _fixY;
        /// <summary>
        /// These buffers are allocated once and reused by every FillJacobian call, so a solver step
        /// allocates no arrays; their length must equal the entity's parameter count.
        /// </summary>
        private readonly double[] _dx;
        private readonly double[] _dy;

        public int EquationCount { get; }
        public double Weight { get; }

        /// <summary>构造 FixedConstraint。</summary>
        /// <param name="endpoint">被固定的实体端点。</param>
        /// <param name="targetX">目标 X 坐标（当 fixX=true 时生效）。</param>
        /// <param name="targetY">目标 Y 坐标（当 fixY=true 时生效）。</param>
        /// <param name="fixX">是否锁定 X 坐标。</param>
        /// <param name="fixY">是否锁定 Y 坐标。</param>
        /// <param name="weight">权重。</param>
        public FixedConstraint(EntityEndpoint endpoint, double targetX, double targetY,
            bool fixX = true, bool fixY = true, double weight = 1.0)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _targetX = targetX;
            _targetY = targetY;
            _fixX = fixX;
            _fixY = fixY;

            Weight = weight;

            // Locking neither axis would give a constraint with zero equations, so that case is
            // rejected here.
            int count = (fixX ? 1 : 0) + (fixY ? 1 : 0);
            if (count == 0) throw new ArgumentException("FixedConstraint must fix at least one of X or Y");
            EquationCount = count;

            int n = endpoint.Entity.Parameters.Count;
            _dx = new double[n];
            _dy = new double[n];
        }

        public void Evaluate(Span<double> errors)
        {
            _endpoint.Entity.EvalEndpoint(_endpoint.Role, out double xNow, out double yNow);

            int idx = 0;
            if (_fixX)
            {
                // With only fixX set, X uses slot 0; for example, an endpoint at (3, 5) with
                // targetX 1 and weight 2 gives 2·(3−1) = 4.
                errors[idx++] = Weight * (xNow - _targetX);
            }
            if (_fixY)
            {
                // idx is 1 when X was written and 0 otherwise, so Y always lands directly after X.
                errors[idx] = Weight * (yNow - _targetY);
            }
        }

        public void FillJacobian(double[,] jacobian, int rowOffset)
        {
            // 调用端点求导接口,拿到对本实体参数的偏导数
            _endpoint.Entity.EvalEndpointJacobian(_endpoint.Role, _dx, _dy);

            int row = rowOffset;
            if (_fixX)
            {
                ConstraintUtil.AddRowChainContribution(jacobian, row, _endpoint.Entity, _dx, Weight);
                // The row advances only after an X row, matching the slot order used in Evaluate.
                row++;
            }
            if (_fixY)
            {
                ConstraintUtil.AddRowChainContribution(jacobian, row, _endpoint.Entity, _dy, Weight);
            }
        }
    }
}
