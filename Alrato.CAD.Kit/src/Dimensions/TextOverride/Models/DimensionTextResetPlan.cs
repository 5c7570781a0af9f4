/*
 * Describes a planned reset and its outcome. Each change names a report key and clears that
 * override to an empty string. The plan also counts approved items left unchanged and items not
 * approved. DimensionTextResetResult carries the same counts plus whether the write was committed.
 */
using Alrato.CAD.Kit.Dimensions.TextOverride.Calculation;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Models
{
    public sealed record DimensionTextResetChange(string Key, string OriginalText)
    {
        /// <summary>
        /// Fixed to empty for every change, which is what clearing an override means here.
        /// </summary>
        public string NewText => string.Empty;
    }

    public sealed class DimensionTextResetPlan
    {
        internal DimensionTextResetPlan(
            IEnumerable<DimensionTextResetChange> changes,
            int unchangedApprovedCount,
            int notApprovedCount)
        {
            Changes = Array.AsReadOnly(changes.ToArray());
            UnchangedApprovedCount = unchangedApprovedCount;
            NotApprovedCount = notApprovedCount;
        }

        public IReadOnlyList<DimensionTextResetChange> Changes { get; }

        public int UnchangedApprovedCount { get; }

        public int NotApprovedCount { get; }
    }

    public sealed record DimensionTextResetResult(
        int ChangedCount,
        int UnchangedApprovedCount,
        int NotApprovedCount,
        bool Committed);
}
