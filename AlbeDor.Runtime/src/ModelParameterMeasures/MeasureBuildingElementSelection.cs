/*
 * Holds the elements picked for one building plus diagnostics; fallback warnings keep Success
 * true, and only an Error makes it false.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureBuildingElementSelection
    {
        public List<object> Elements { get; } = new();

        public List<MeasureDiagnostic> Diagnostics { get; } = new();

        public bool Success => Diagnostics.All(d => d.Severity != MeasureSeverity.Error);
    }
}
