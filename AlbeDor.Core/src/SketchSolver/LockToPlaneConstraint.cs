/*
 * Keeps an endpoint on the line of points P whose dot product with a unit normal equals the value
 * of an offset parameter, as one weighted residual. Evaluate computes n·P − offset from the
 * entity's current endpoint. FillJacobian chains the entity's endpoint derivatives through the two
 * normal components and adds a direct −Weight entry for the offset parameter, so both the entity's
 * parameters and the offset appear in the same row.
 */
using System;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 把端点锁定到一条直线（平面截线）上的点约束。
    /// 约束方程：n·P(t) = planeOffset.Value
    ///   其中 n = (normalX, normalY)（已归一化）是目标直线的法向分量，
    ///   planeOffset 是 n·origin 的标量值。
    /// </summary>
    public sealed class LockToPlaneConstraint : IConstraint
    {
        private readonly EntityEndpoint _endpoint;
        private readonly double _normalX;
        private readonly double _normalY;
        private readonly Parameter _planeOffset;

        // Jacobian 缓冲，跨帧复用，主循环零分配
        private readonly double[] _dx;
        private readonly double[] _dy;

        public int EquationCount => 1;
        public double Weight { get; }

        public EntityEndpoint Endpoint => _endpoint;
        public double NormalX => _normalX;
        public double NormalY => _normalY;
        public Parameter PlaneOffset => _planeOffset;

        /// <summary>构造锁面约束。</summary>
        public LockToPlaneConstraint(EntityEndpoint endpoint, double normalX, double normalY,
            Parameter planeOffset, double weight = 1.0)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _normalX = normalX;
            _normalY = normalY;
            _planeOffset = planeOffset ?? throw new ArgumentNullException(nameof(planeOffset));
            Weight = weight;

            // 严格校验：normal 必须是归一化向量。
            // 发生时抛 ArgumentException，让调用方在边界早期发现。
            double len = Math.Sqrt(normalX * normalX + normalY * normalY);
            // A unit normal makes the residual the signed distance from the line; for example,
            // (0.6, 0.8) passes, while (1, 1), with length about 1.414, throws.
            if (Math.Abs(len - 1.0) > 1e-6)
                throw new ArgumentException($"Normal vector must be normalized, length={len}");

            int n = endpoint.Entity.Parameters.Count;
            _dx = new double[n];
            _dy = new double[n];
        }

        public void Evaluate(Span<double> errors)
        {
            // Example: endpoint (3, 4), normal (0.6, 0.8), offset 4 and weight 1 give 1.8 + 3.2 −
            // 4 = 1, which is the distance off the line.
            _endpoint.Entity.EvalEndpoint(_endpoint.Role, out double xNow, out double yNow);
            // 约束值：n·P - offset。满足约束当且仅当值 == 0
            errors[0] = Weight * (xNow * _normalX + yNow * _normalY - _planeOffset.Value);
        }

        public void FillJacobian(double[,] jacobian, int rowOffset)
        {
            // The same buffers are refilled on every call, so they always hold the derivatives of
            // the current endpoint role.
            _endpoint.Entity.EvalEndpointJacobian(_endpoint.Role, _dx, _dy);

            // J_ij += Weight * normal · ∂P/∂θ_j  （实体端点参数贡献，链式法则）
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _endpoint.Entity, _dx, Weight * _normalX);
            // This writes the same row as the X call, scaled by ny instead of nx, so the single
            // equation carries both axes' terms.
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _endpoint.Entity, _dy, Weight * _normalY);
            // J += -Weight  （planeOffset 是直接参数，无链式）
            ConstraintUtil.AddDirectContribution(jacobian, rowOffset, _planeOffset, -Weight);
        }
    }
}
