/*
 * Defines the contract each CAD parsing engine meets: identity, engine kind, capability flags, a
 * file check, an availability check, and Parse, which returns an AlbeDor document together with
 * its audited source mapping.
 */
namespace DwgPreview.AlbeDor.Adapters
{
    internal enum CadEngineType
    {
        Oda,
        AcadSharp,
        CoreConsole,
        NativeJson
    }

    internal sealed record CadAdapterCapabilities(
        bool CanParseInProcess,
        bool SupportsBackgroundThread,
        bool RequiresExternalHost,
        bool SupportsSourceAssociation,
        string EngineDescription);

    internal sealed record CadParseResult(global::AlbeDor.Core.LcDocument Document, AuditedDrawing Audit);

    internal interface ICadDocumentAdapter
    {
        string Name { get; }
        CadEngineType EngineType { get; }
        CadAdapterCapabilities Capabilities { get; }

        bool CanHandle(string filePath);
        bool IsAvailable(out string unavailabilityReason);
        /// <summary>
        /// copyPath names the file to read, and the adapter records its stages and diagnostics in
        /// the report, as NativeJsonCadAdapter does.
        /// </summary>
        CadParseResult Parse(string copyPath, ProbeReport report);
    }
}
