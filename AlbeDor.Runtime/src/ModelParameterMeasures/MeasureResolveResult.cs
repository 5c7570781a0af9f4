/*
 * Generic value-or-diagnostics result used by the resolvers; Success requires a non-null Value and
 * no Error.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureResolveResult<T>
    {
        public T Value { get; set; }

        public List<MeasureDiagnostic> Diagnostics { get; set; } = new();

        public bool Success => Value != null && Diagnostics.All(d => d.Severity != MeasureSeverity.Error);

        /// <summary>
        /// Ok attaches no diagnostics, so the result succeeds whenever the value is not null.
        /// </summary>
        public static MeasureResolveResult<T> Ok(T value)
        {
            return new MeasureResolveResult<T>
            {
                Value = value
            };
        }

        /// <summary>
        /// Leaves Value at default(T); for a reference type, that alone makes Success false.
        /// </summary>
        public static MeasureResolveResult<T> Fail(params MeasureDiagnostic[] diagnostics)
        {
            return new MeasureResolveResult<T>
            {
                Diagnostics = diagnostics.ToList()
            };
        }
    }
}
