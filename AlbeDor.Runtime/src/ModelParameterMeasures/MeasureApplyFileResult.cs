/*
 * Records the outcome of applying measures to one model file: its path and major, its open and
 * saved state, its scan and patch counts, and its diagnostics.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureApplyFileResult
    {
        public string DocumentPath { get; set; } = string.Empty;

        public string Major { get; set; } = string.Empty;

        public bool WasAlreadyOpen { get; set; }

        public bool Saved { get; set; }

        public int ScannedElementCount { get; set; }

        public int MatchedElementCount { get; set; }

        public int ChangedPropertyCount { get; set; }

        public int SkippedPatchCount { get; set; }

        public List<MeasureDiagnostic> Diagnostics { get; set; } = new();

        /// <summary>
        /// An empty diagnostics list counts as success; only Error severity fails the file.
        /// </summary>
        public bool Success => Diagnostics.All(d => d.Severity != MeasureSeverity.Error);
    }
}
