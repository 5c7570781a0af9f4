/*
 * Forwards the current document path and an optional dirty flag to the diagnostics facade.
 */
using AlbeDor.Diagnostics.Facade;

namespace AlbeDor.Diagnostics.Adapter;

public static class DocumentDiagnosticsAdapter
{
    public static void Update(string? currentDocumentPath, bool? isDirtyDocument = null)
    {
        AppDiagnostics.UpdateDocument(currentDocumentPath, isDirtyDocument);
    }
}
