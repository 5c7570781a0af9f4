/*
 * Holds one immutable diagnostic that pairs a code, a severity and a message. The two static
 * factories fix the severity, so callers supply only the code and the text.
 */
namespace AlbeDor.Core.Align
{
    public sealed class AlignDiagnostic
    {
        public AlignDiagnosticCode Code { get; }

        public AlignDiagnosticSeverity Severity { get; }

        public string Message { get; }

        public AlignDiagnostic(
            AlignDiagnosticCode code,
            AlignDiagnosticSeverity severity,
            string message)
        {
            Code = code;
            Severity = severity;
            Message = message;
        }

        /// <summary>
        /// Shorthand for the constructor with Error severity; the message is stored exactly as
        /// given.
        /// </summary>
        public static AlignDiagnostic Error(
            AlignDiagnosticCode code,
            string message)
        {
            return new AlignDiagnostic(
                code,
                AlignDiagnosticSeverity.Error,
                message);
        }

        /// <summary>
        /// Same as Error, but tagged with Warning severity.
        /// </summary>
        public static AlignDiagnostic Warning(
            AlignDiagnosticCode code,
            string message)
        {
            return new AlignDiagnostic(
                code,
                AlignDiagnosticSeverity.Warning,
                message);
        }
    }
}
