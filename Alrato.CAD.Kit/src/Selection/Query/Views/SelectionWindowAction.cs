namespace Alrato.CAD.Kit.Selection.Query.Views;

/// <summary>
/// Actions the selection window reports; Cancel is zero and the default.
/// </summary>
internal enum SelectionWindowAction
{
    Cancel,
    PickReferences,
    PickCandidates,
    Query,
    Replace,
    Append,
    PickProperty
}
