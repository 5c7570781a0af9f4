/*
 * Result of resolving an element's measure context; Success needs both a context and no Error
 * diagnostic, so a null context fails even when the diagnostics list is empty.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureElementContextResolveResult
    {
        public MeasureElementContext Context { get; set; }

        public List<MeasureDiagnostic> Diagnostics { get; set; } = new();

        public bool Success => Context != null && Diagnostics.All(d => d.Severity != MeasureSeverity.Error);
    }
}
