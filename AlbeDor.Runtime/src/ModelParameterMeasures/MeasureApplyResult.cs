/*
 * Aggregates per-file results for one building and module. The matched, changed and skipped totals
 * are summed from Files on every read, while FileCount is stored rather than derived from Files.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureApplyResult
    {
        public string BuildingGuid { get; set; } = string.Empty;

        public string ModuleKey { get; set; } = string.Empty;

        public bool DryRun { get; set; }

        public int FileCount { get; set; }

        public int MatchedElementCount => Files.Sum(f => f.MatchedElementCount);

        public int ChangedPropertyCount => Files.Sum(f => f.ChangedPropertyCount);

        public int SkippedPatchCount => Files.Sum(f => f.SkippedPatchCount);

        public List<MeasureApplyFileResult> Files { get; set; } = new();

        public List<MeasureDiagnostic> Diagnostics { get; set; } = new();

        /// <summary>
        /// Fails if the run itself logged an Error or if any file did; empty lists pass.
        /// </summary>
        public bool Success =>
            Diagnostics.All(d => d.Severity != MeasureSeverity.Error) &&
            Files.All(f => f.Success);
    }
}
