namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    /// <summary>
    /// Outcome of one commit of the palette's edits: how long it took, and on failure the error and
    /// whether the drawing had already been written.
    /// </summary>
    public sealed class PropertyCommitResult
    {
        private PropertyCommitResult(bool succeeded, TimeSpan elapsed, Exception error, bool transactionCommitted)
        {
            Succeeded = succeeded;
            Elapsed = elapsed;
            Error = error;
            TransactionCommitted = transactionCommitted;
        }

        public bool Succeeded { get; }
        public TimeSpan Elapsed { get; }
        public Exception Error { get; }
        public bool TransactionCommitted { get; }

        public static PropertyCommitResult Success(TimeSpan elapsed) => new(true, elapsed, null, true);

        public static PropertyCommitResult Failure(TimeSpan elapsed, Exception error, bool transactionCommitted) =>
            new(false, elapsed, error, transactionCommitted);
    }
}
