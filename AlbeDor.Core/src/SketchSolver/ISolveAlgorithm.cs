/*
 * Solves a SolverContext under SolverOptions and returns a SolveResult.
 */
namespace AlbeDor.Core.SketchSolver
{
    /// <summary>求解算法接口。</summary>
    public interface ISolveAlgorithm
    {
        SolveResult Solve(SolverContext context, SolverOptions options);
    }
}
