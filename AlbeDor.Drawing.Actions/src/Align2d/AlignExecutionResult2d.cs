/*
 * Holds the outcome of an align execution as a success flag plus the diagnostics gathered along
 * the way. Success turns a null list into an empty one.
 */
using AlbeDor.Core.Align;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing.Actions.Align2d
{
    public sealed class AlignExecutionResult2d
    {
        public bool Succeeded { get; }

        public IReadOnlyList<AlignDiagnostic> Diagnostics { get; }

        public AlignExecutionResult2d(bool succeeded, IReadOnlyList<AlignDiagnostic> diagnostics)
        {
            Succeeded = succeeded;
            Diagnostics = diagnostics;
        }

        public static AlignExecutionResult2d Success(IReadOnlyList<AlignDiagnostic> diagnostics = null)
        {
            return new AlignExecutionResult2d(true, diagnostics ?? new List<AlignDiagnostic>());
        }

        public static AlignExecutionResult2d Fail(params AlignDiagnostic[] diagnostics)
        {
            return new AlignExecutionResult2d(false, diagnostics);
        }

        /// <summary>
        /// Any sequence is copied into a list here, while the params overload keeps the array it is
        /// given.
        /// </summary>
        public static AlignExecutionResult2d Fail(IEnumerable<AlignDiagnostic> diagnostics)
        {
            return new AlignExecutionResult2d(false, diagnostics.ToList());
        }
    }
}
