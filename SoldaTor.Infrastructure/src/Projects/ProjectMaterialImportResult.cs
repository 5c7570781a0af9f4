/*
 * Holds an import's outcome: counts of added and skipped materials and the ids of replaced ones,
 * with the replaced count taken from that list.
 */
using System.Collections.Generic;

namespace SoldaTor.Infrastructure.Projects
{
    public sealed class ProjectMaterialImportResult
    {
        internal ProjectMaterialImportResult(int addedCount, List<string> replacedMaterialIds, int skippedCount)
        {
            AddedCount = addedCount;
            // AsReadOnly wraps the given list without copying it, so later changes to that list
            // show through.
            ReplacedMaterialIds = replacedMaterialIds.AsReadOnly();
            SkippedCount = skippedCount;
        }
        public int AddedCount { get; }
        public IReadOnlyList<string> ReplacedMaterialIds { get; }
        public int ReplacedCount => ReplacedMaterialIds.Count;
        public int SkippedCount { get; }
    }
}
