/*
 * Outcome codes for internal spline operations; Success is 0, the default.
 */
namespace AlbeDor.MathLib.Spline
{
    internal enum Result
    {
        Success,
        OutOfDomain,
        ModelingError,
        UnknownError,
        ExceededQuota,
        InsufficientPrecision
    };
}
