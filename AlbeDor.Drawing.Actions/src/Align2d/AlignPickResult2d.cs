/*
 * Holds the outcome of one reference pick as one of four states, built only through the factory
 * methods because the constructor is private.
 */
using AlbeDor.Core.Align;

namespace AlbeDor.Drawing.Actions.Align2d
{
    public sealed class AlignPickResult2d
    {
        public AlignPickRef2d Reference { get; }

        public bool IsCancelled { get; }

        public bool IsEnded { get; }

        public AlignDiagnostic Diagnostic { get; }

        private AlignPickResult2d(AlignPickRef2d reference, bool isCancelled, bool isEnded, AlignDiagnostic diagnostic)
        {
            Reference = reference;
            IsCancelled = isCancelled;
            IsEnded = isEnded;
            Diagnostic = diagnostic;
        }

        public static AlignPickResult2d Picked(AlignPickRef2d reference)
        {
            return new AlignPickResult2d(reference, false, false, null);
        }

        public static AlignPickResult2d Cancelled()
        {
            return new AlignPickResult2d(null, true, false, null);
        }

        /// <summary>
        /// Ended differs from Cancelled only in which flag is set, so callers can end a pick
        /// sequence normally without treating it as an abort.
        /// </summary>
        public static AlignPickResult2d Ended()
        {
            return new AlignPickResult2d(null, false, true, null);
        }

        /// <summary>
        /// Only the diagnostic is set here, so an invalid pick shows both flags false and a null
        /// Reference.
        /// </summary>
        public static AlignPickResult2d Invalid(AlignDiagnostic diagnostic)
        {
            return new AlignPickResult2d(null, false, false, diagnostic);
        }
    }
}
