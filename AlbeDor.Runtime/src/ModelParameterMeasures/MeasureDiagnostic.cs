/*
 * One message produced while measures are resolved or applied, with optional context fields that
 * the formatter prints only when they are not blank.
 */
namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureDiagnostic
    {
        public MeasureSeverity Severity { get; set; }

        public string Code { get; set; } = string.Empty;

        public string ModuleKey { get; set; } = string.Empty;

        public string BuildingGuid { get; set; }

        public string MeasureId { get; set; }

        public string DocumentPath { get; set; }

        public string ElementId { get; set; }

        public string PropertyKey { get; set; }

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Shortcut for an Error with only a code and a message; the context fields stay null and
        /// ModuleKey stays empty.
        /// </summary>
        public static MeasureDiagnostic Error(string code, string message)
        {
            return new MeasureDiagnostic
            {
                Severity = MeasureSeverity.Error,
                Code = code,
                Message = message
            };
        }
    }
}
