/*
 * Per-object outcome of a selection query, ranging from Matched to ReadFailed.
 */
namespace Alrato.CAD.Kit.Selection.Query.Services;

public enum SelectionObjectStatus
{
    Matched,
    NotMatched,
    Unknown,
    Unsupported,
    ReadFailed
}
