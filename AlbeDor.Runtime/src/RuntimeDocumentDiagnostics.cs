using AlbeDor.Diagnostics.Adapter;

namespace AlbeDor.Runtime.Diagnostics
{
    /// <summary>
    /// Tells the diagnostics session which drawing is current and whether it has unsaved changes,
    /// through 030's DocumentDiagnosticsAdapter.
    /// </summary>
    public static class RuntimeDocumentDiagnostics
    {
        /// <summary>
        /// With closed, or without a runtime, no drawing is current any more.
        /// </summary>
        public static void Update(DocumentRuntime docRt, bool closed = false)
        {
            if (closed || docRt?.Document == null)
            {
                DocumentDiagnosticsAdapter.Update(null, false);
                return;
            }
            DocumentDiagnosticsAdapter.Update(docRt.Document.FilePath, docRt.ChangeNotSaved);
        }
    }
}
