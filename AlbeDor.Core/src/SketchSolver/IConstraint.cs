using System;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>求解器约束接口：给出残差与 Jacobian 行。</summary>
    public interface IConstraint
    {
        /// <summary>本约束贡献的方程个数。</summary>
        int EquationCount { get; }

        /// <summary>权重。</summary>
        double Weight { get; }

        /// <summary>把残差写入 errors。</summary>
        void Evaluate(Span<double> errors);

        /// <summary>从 rowOffset 行开始填写 Jacobian。</summary>
        void FillJacobian(double[,] jacobian, int rowOffset);
    }
}
