/*
 * Collects validation diagnostics; IsValid holds while none has Error severity, so warnings alone
 * keep it valid.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureValidationResult
    {
        public List<MeasureDiagnostic> Diagnostics { get; set; } = new();

        public bool IsValid => Diagnostics.All(d => d.Severity != MeasureSeverity.Error);

        /// <summary>
        /// Returns a fresh empty result, which is valid.
        /// </summary>
        public static MeasureValidationResult Success()
        {
            return new MeasureValidationResult();
        }
    }
}
