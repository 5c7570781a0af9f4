/*
 * Ties a radius parameter to a target parameter with one weighted residual, radius minus target.
 * Evaluate writes that difference times Weight. FillJacobian enters +Weight for the radius and
 * −Weight for the target in the same row. This matches the derivatives of the residual.
 */
using System;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 强制半径参数等于给定值。
    ///
    ///   constraint : radius.Value == targetRadius.Value
    /// </summary>
    public sealed class RadiusConstraint : IConstraint
    {
        private readonly Parameter _radius;
        private readonly Parameter _targetRadius;

        public int EquationCount => 1;
        public double Weight { get; }

        public RadiusConstraint(Parameter radius, Parameter targetRadius, double weight = 1.0)
        {
            _radius = radius ?? throw new ArgumentNullException(nameof(radius));
            _targetRadius = targetRadius ?? throw new ArgumentNullException(nameof(targetRadius));
            Weight = weight;
        }

        /// <summary>
        /// 强制到常量值（作为独立的 Fixed 参数使用）。
        /// </summary>
        public RadiusConstraint(Parameter radius, double targetRadiusValue, double weight = 1.0)
            : this(radius, new Parameter(targetRadiusValue, ParameterKind.Fixed, null), weight) { }

        /// <summary>求值：radius - targetRadius = 0 表示约束满足。</summary>
        public void Evaluate(Span<double> errors)
        {
            // Example: radius 5, target 3 and weight 2 give 2·(5 − 3) = 4; the sign shows whether
            // the radius is above or below the target.
            errors[0] = Weight * (_radius.Value - _targetRadius.Value);
        }

        /// <summary>
        /// Jacobian：∂e/∂radius = Weight；∂e/∂targetRadius = -Weight。
        /// </summary>
        public void FillJacobian(double[,] jacobian, int rowOffset)
        {
            ConstraintUtil.AddDirectContribution(jacobian, rowOffset, _radius, Weight);
            // The target gets this entry even when it was built from a constant, where it is a
            // Fixed parameter with no name.
            ConstraintUtil.AddDirectContribution(jacobian, rowOffset, _targetRadius, -Weight);
        }
    }
}
