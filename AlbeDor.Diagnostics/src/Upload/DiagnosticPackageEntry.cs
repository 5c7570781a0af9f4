namespace AlbeDor.Diagnostics.Upload;

/// <summary>
/// One file of an exported report bundle, listed in CrashReportManifest.PackageEntries. Nothing in
/// this assembly exports a bundle, so no members are read or written here.
/// </summary>
public sealed class DiagnosticPackageEntry
{
}
