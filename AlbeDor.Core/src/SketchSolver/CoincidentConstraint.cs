/*
 * Pins two entity endpoints to the same point. Evaluate writes two weighted residuals, the x
 * difference then the y difference, and FillJacobian adds the matching two rows. Each endpoint's
 * position derivatives come from its entity's EvalEndpointJacobian into scratch arrays sized to
 * that entity's parameter count. ConstraintUtil then maps those per-parameter derivatives onto
 * solver columns through each Parameter's Index and skips parameters whose Index is negative.
 */
using System;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// COINCIDENT: binds two endpoints via role. Direction is in the Role.
    /// Equation count = 2 (x and y each contribute an error).
    /// Local scratch arrays avoid allocation on each FillJacobian call.
    /// </summary>
    public sealed class CoincidentConstraint : IConstraint
    {
        private readonly EntityEndpoint _ep1;
        private readonly EntityEndpoint _ep2;
        private readonly double[] _dx1, _dy1, _dx2, _dy2;

        public int EquationCount => 2;
        public double Weight { get; }
        public EntityEndpoint Endpoint1 => _ep1;
        public EntityEndpoint Endpoint2 => _ep2;

        public CoincidentConstraint(EntityEndpoint ep1, EntityEndpoint ep2, double weight = 1.0)
        {
            _ep1 = ep1 ?? throw new ArgumentNullException(nameof(ep1));
            _ep2 = ep2 ?? throw new ArgumentNullException(nameof(ep2));
            Weight = weight;
            // Each scratch array has one slot per entity parameter, in the same order that
            // EvalEndpointJacobian fills and AddRowChainContribution reads by position.
            _dx1 = new double[ep1.Entity.Parameters.Count];
            _dy1 = new double[ep1.Entity.Parameters.Count];
            _dx2 = new double[ep2.Entity.Parameters.Count];
            _dy2 = new double[ep2.Entity.Parameters.Count];
        }

        public void Evaluate(Span<double> errors)
        {
            _ep1.Entity.EvalEndpoint(_ep1.Role, out double x1, out double y1);
            _ep2.Entity.EvalEndpoint(_ep2.Role, out double x2, out double y2);
            // Example: Weight 2, endpoint 1 at (3,4) and endpoint 2 at (1,1) give errors (4, 6).
            // Both residuals are zero only when the two points coincide.
            errors[0] = Weight * (x1 - x2);
            errors[1] = Weight * (y1 - y2);
        }

        public void FillJacobian(double[,] jacobian, int rowOffset)
        {
            _ep1.Entity.EvalEndpointJacobian(_ep1.Role, _dx1, _dy1);
            _ep2.Entity.EvalEndpointJacobian(_ep2.Role, _dx2, _dy2);

            // Row rowOffset holds the x residual, so endpoint 1 enters with +Weight and endpoint 2
            // with −Weight. Values are added, so when both endpoints belong to one entity their
            // terms combine in the same columns.
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _ep1.Entity, _dx1, Weight);
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset, _ep2.Entity, _dx2, -Weight);
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset + 1, _ep1.Entity, _dy1, Weight);
            ConstraintUtil.AddRowChainContribution(jacobian, rowOffset + 1, _ep2.Entity, _dy2, -Weight);
        }
    }

    internal static class ConstraintUtil
    {
        public static void AddRowChainContribution(double[,] jacobian, int row, ISketchEntity entity,
            double[] dParam, double scale)
        {
            // A zero scale would add nothing, so the loop is skipped. Jacobian entries are only
            // ever added to here, never set.
            if (scale == 0.0) return;
            var ps = entity.Parameters;
            for (int k = 0; k < ps.Count; k++)
            {
                int colIdx = ps[k].Index;
                // A negative Index means the parameter has no solver column, and its derivative is
                // dropped.
                if (colIdx < 0) continue;
                double contribution = dParam[k];
                if (contribution != 0.0)
                    jacobian[row, colIdx] += scale * contribution;
            }
        }

        /// <summary>
        /// Adds one coefficient to the parameter's column in the given row, or does nothing when
        /// the parameter has no column.
        /// </summary>
        public static void AddDirectContribution(double[,] jacobian, int row, Parameter param, double coefficient)
        {
            int col = param.Index;
            if (col < 0) return;
            jacobian[row, col] += coefficient;
        }
    }
}
