/*
 * Splits patches into applied and skipped after an apply attempt; skipped patches alone do not
 * fail it, and only an Error diagnostic does.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasurePropertyPatchApplyResult
    {
        public List<MeasurePropertyPatch> AppliedPatches { get; set; } = new();

        public List<MeasurePropertyPatch> SkippedPatches { get; set; } = new();

        public List<MeasureDiagnostic> Diagnostics { get; set; } = new();

        public bool Success => Diagnostics.All(d => d.Severity != MeasureSeverity.Error);
    }
}
