/*
 * Merges query matches into a selection. With no matches the original set is kept, even when
 * replacing. Append puts new matches after the original ones, and duplicates are dropped in
 * first-occurrence order.
 */
namespace Alrato.CAD.Kit.Selection.Query.Calculation;

public static class SelectionSetPlanner
{
    /// <summary>
    /// Computes the new selection-set membership.
    /// </summary>
    public static IReadOnlyList<T> Build<T>(
        IEnumerable<T> original,
        IEnumerable<T> matches,
        bool append)
    {
        var matchedItems = matches.Distinct().ToArray();
        var result = (matchedItems.Length == 0 ? original :
            append ? original.Concat(matchedItems) : matchedItems).Distinct();
        return Array.AsReadOnly(result.ToArray());
    }
}
