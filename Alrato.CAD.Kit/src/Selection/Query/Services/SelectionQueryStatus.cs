/*
 * Overall outcome of a selection query run; Completed is zero and the default.
 */
namespace Alrato.CAD.Kit.Selection.Query.Services;

public enum SelectionQueryStatus
{
    Completed,
    InvalidQuery,
    Cancelled,
    Failed
}
