using System;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// ANGLABLE: signed angle between the directions of two entities.
    /// Direction u_k = Vertex_k_end − Vertex_k_start, evaluated via EvalEndpoint.
    /// 约束方程: f = sin(θ − θ_target) = sinθ·cos(θ_target) − cosθ·sin(θ_target)，
    /// 其中 sinθ = (u₁×u₂)/(|u₁||u₂|)，cosθ = (u₁·u₂)/(|u₁||u₂|)。
    /// Degenerate (zero-length) entities are guarded: zero error, zero Jacobian.
    /// </summary>
    public sealed class AngleConstraint : IConstraint
    {
        private readonly ISketchEntity _entity1;
        private readonly EndpointRole _start1;
        private readonly EndpointRole _end1;
        private readonly ISketchEntity _entity2;
        private readonly EndpointRole _start2;
        private readonly EndpointRole _end2;
        /// <summary>
        /// Target angle in radians, signed counter-clockwise from direction 1 to direction 2.
        /// </summary>
        private readonly double _targetAngle;

        /// <summary>
        /// 特征长度：误差乘以 charLen，使约束行的有效尺度与 coincident 约束匹配。charLen 必须为正数。
        /// </summary>
        private readonly double _charLen;

        // gradient accumulators per entity — allocated once at construction, reused per FillJacobian call
        private readonly double[] _dStart1X;
        private readonly double[] _dStart1Y;
        private readonly double[] _dEnd1X;
        private readonly double[] _dEnd1Y;
        private readonly double[] _dStart2X;
        private readonly double[] _dStart2Y;
        private readonly double[] _dEnd2X;
        private readonly double[] _dEnd2Y;

        public int EquationCount => 1;
        public double Weight { get; }

        /// <param name="entity1">The entity holding endpoints start1/end1.</param>
        /// <param name="start1">Role of start in entity1 (StartPoint typical).</param>
        /// <param name="end1">Role of end in entity1 (EndPoint typical).</param>
        /// <param name="entity2">The entity holding endpoints start2/end2.</param>
        /// <param name="start2">Role of start in entity2 (StartPoint typical).</param>
        /// <param name="end2">Role of end in entity2 (EndPoint typical).</param>
        /// <param name="targetAngleRadians">Target angle in radians.</param>
        /// <param name="characteristicLength">
        /// Geometry-scale reference (e.g. total bounding span of both entities). Must be positive.
        /// Error = weight × charLen × sin(θ − θ_target).
        /// </param>
        /// <param name="weight">Dimensionless prior weight; default 1.0.</param>
        public AngleConstraint(ISketchEntity entity1, EndpointRole start1, EndpointRole end1,
                               ISketchEntity entity2, EndpointRole start2, EndpointRole end2,
                               double targetAngleRadians, double characteristicLength,
                               double weight = 1.0)
        {
            _entity1 = entity1 ?? throw new ArgumentNullException(nameof(entity1));
            _start1 = start1;
            _end1 = end1;
            _entity2 = entity2 ?? throw new ArgumentNullException(nameof(entity2));
            _start2 = start2;
            _end2 = end2;
            _targetAngle = targetAngleRadians;

            // Rejects zero, negative, NaN and infinite values, since they would scale the residual
            // to zero or to a non-finite value.
            if (characteristicLength <= 0.0 || double.IsNaN(characteristicLength) ||
                double.IsInfinity(characteristicLength))
            {
                throw new ArgumentOutOfRangeException(nameof(characteristicLength),
                    $"characteristicLength must be a positive finite number, got {characteristicLength}");
            }
            _charLen = characteristicLength;
            Weight = weight;

            // Scratch arrays are sized from each entity's parameter count at construction; a later
            // change to that count would leave them out of size.
            int n1 = entity1.Parameters.Count;
            int n2 = entity2.Parameters.Count;

            _dStart1X = new double[n1]; _dStart1Y = new double[n1];
            _dEnd1X = new double[n1]; _dEnd1Y = new double[n1];
            _dStart2X = new double[n2]; _dStart2Y = new double[n2];
            _dEnd2X = new double[n2]; _dEnd2Y = new double[n2];
        }

        public void Evaluate(Span<double> errors)
        {
            ComputeDirections(out double dx1, out double dy1, out double dx2, out double dy2);

            double len1Sq = dx1 * dx1 + dy1 * dy1;
            double len2Sq = dx2 * dx2 + dy2 * dy2;

            // A direction with squared length below 1e-18 (length under 1e-9) has no defined
            // angle, so its residual is forced to zero.
            if (len1Sq < 1e-18 || len2Sq < 1e-18)
            {
                errors[0] = 0.0;
                return;
            }

            double len1 = Math.Sqrt(len1Sq);
            double len2 = Math.Sqrt(len2Sq);

            double sin = (dx1 * dy2 - dy1 * dx2) / (len1 * len2);
            double cos = (dx1 * dx2 + dy1 * dy2) / (len1 * len2);
            // Using the sine of the difference keeps the residual bounded in [-1, 1] with no
            // wrap-around at ±π; it is also zero when θ = target + π.
            double error = sin * Math.Cos(_targetAngle) - cos * Math.Sin(_targetAngle);
            errors[0] = Weight * _charLen * error;
        }

        public void FillJacobian(double[,] jacobian, int rowOffset)
        {
            ComputeDirections(out double dx1, out double dy1, out double dx2, out double dy2);

            // Endpoint derivatives are filled before the degenerate check, so the scratch arrays
            // are refreshed even when nothing is added.
            _entity1.EvalEndpointJacobian(_start1, _dStart1X, _dStart1Y);
            _entity1.EvalEndpointJacobian(_end1, _dEnd1X, _dEnd1Y);
            _entity2.EvalEndpointJacobian(_start2, _dStart2X, _dStart2Y);
            _entity2.EvalEndpointJacobian(_end2, _dEnd2X, _dEnd2Y);

            double len1Sq = dx1 * dx1 + dy1 * dy1;
            double len2Sq = dx2 * dx2 + dy2 * dy2;

            if (len1Sq < 1e-18 || len2Sq < 1e-18)
            {
                // Degenerate: zero Jacobian, no error contribution
                return;
            }

            double len1 = Math.Sqrt(len1Sq);
            double len2 = Math.Sqrt(len2Sq);
            double den = len1 * len2;

            double cosTarget = Math.Cos(_targetAngle);
            double sinTarget = Math.Sin(_targetAngle);

            double cross = dx1 * dy2 - dy1 * dx2;
            double dot = dx1 * dx2 + dy1 * dy2;

            // error = num / den, num = cross·cos(target) − dot·sin(target), den = |u₁||u₂|
            double num = cross * cosTarget - dot * sinTarget;

            double dNumDx1 = dy2 * cosTarget - dx2 * sinTarget;
            double dNumDy1 = -dx2 * cosTarget - dy2 * sinTarget;
            double dNumDx2 = -dy1 * cosTarget - dx1 * sinTarget;
            double dNumDy2 = dx1 * cosTarget - dy1 * sinTarget;

            // d|u₁|/dx₁ = dx₁/|u₁|, multiplied by |u₂|; the quotient rule below then gives
            // d(num/den).
            double dDenDx1 = dx1 / len1 * len2;
            double dDenDy1 = dy1 / len1 * len2;
            double dDenDx2 = len1 * (dx2 / len2);
            double dDenDy2 = len1 * (dy2 / len2);

            double denSq = den * den;
            double gradDx1 = (dNumDx1 * den - num * dDenDx1) / denSq;
            double gradDy1 = (dNumDy1 * den - num * dDenDy1) / denSq;
            double gradDx2 = (dNumDx2 * den - num * dDenDx2) / denSq;
            double gradDy2 = (dNumDy2 * den - num * dDenDy2) / denSq;

            // dx_k = end_x − start_x: end contributes +grad, start contributes −grad
            double weight_charLen = Weight * _charLen;
            // An entity used on both sides gets both contributions summed in the same row through
            // +=.
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _entity1, _dEnd1X, weight_charLen * gradDx1);
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _entity1, _dStart1X, -weight_charLen * gradDx1);
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _entity1, _dEnd1Y, weight_charLen * gradDy1);
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _entity1, _dStart1Y, -weight_charLen * gradDy1);

            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _entity2, _dEnd2X, weight_charLen * gradDx2);
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _entity2, _dStart2X, -weight_charLen * gradDx2);
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _entity2, _dEnd2Y, weight_charLen * gradDy2);
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _entity2, _dStart2Y, -weight_charLen * gradDy2);
        }

        private void ComputeDirections(out double dx1, out double dy1, out double dx2, out double dy2)
        {
            _entity1.EvalEndpoint(_start1, out double s1x, out double s1y);
            _entity1.EvalEndpoint(_end1, out double e1x, out double e1y);
            _entity2.EvalEndpoint(_start2, out double s2x, out double s2y);
            _entity2.EvalEndpoint(_end2, out double e2x, out double e2y);

            dx1 = e1x - s1x;
            dy1 = e1y - s1y;
            dx2 = e2x - s2x;
            dy2 = e2y - s2y;
        }
    }
}
