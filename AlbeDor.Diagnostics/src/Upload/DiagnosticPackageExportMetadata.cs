namespace AlbeDor.Diagnostics.Upload;

/// <summary>
/// How a session's report bundle was exported, held by CrashReportManifest.ExportMetadata. Nothing
/// in this assembly exports a bundle, so no members are read or written here.
/// </summary>
public sealed class DiagnosticPackageExportMetadata
{
}
