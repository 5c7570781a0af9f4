/*
 * Property patches computed for an element plus diagnostics; Success ignores Patches, so an empty
 * patch list with no Error still succeeds.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureElementPatchResult
    {
        public List<MeasurePropertyPatch> Patches { get; set; } = new();

        public List<MeasureDiagnostic> Diagnostics { get; set; } = new();

        public bool Success => Diagnostics.All(d => d.Severity != MeasureSeverity.Error);
    }
}
