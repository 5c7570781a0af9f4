/*
 * Parameter kinds and solve status; Free and Converged are the zero defaults of their enums.
 */
namespace AlbeDor.Core.SketchSolver
{
    /// <summary>参数类别。</summary>
    public enum ParameterKind
    {
        Free = 0,
        Driven = 1,
        Fixed = 2,
    }

    /// <summary>求解状态。</summary>
    public enum SolveStatus
    {
        Converged = 0,
        Underconstrained = 1,
        Overconstrained = 2,
        FailedToConverge = 3,
        Empty = 4,
    }
}
