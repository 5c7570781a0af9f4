/*
 * Writes the probe's diagnostics as JSON and defines the report model that is saved. ProbeIo
 * serializes with snake_case names, disallows unmapped members and passes doubles through
 * DiagnosticDoubleConverter. Expected write errors are rethrown as DiagnosticWriteException naming
 * the file. PreserveSecondary lets a secondary step fail without masking the primary exception,
 * logging the failure in the report and on the exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DwgPreview.AlbeDor;
internal static class ProbeIo
{
    /// <summary>
    /// SnakeCaseLower turns ElapsedMs into elapsed_ms; Disallow affects only deserialization,
    /// rejecting JSON members that match no property.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters = { new DiagnosticDoubleConverter() }
    };
    /// <summary>
    /// The output directory must already exist; any earlier Preview.json is overwritten.
    /// </summary>
    internal static void SaveReport(string output, ProbeReport report)
    {
        WriteDiagnostics(Path.Combine(output, "Preview.json"), report);
    }
    internal static void WriteDiagnostics<T>(string path, T value)
    {
        // Serialization finishes before the file is opened, so a JsonException leaves an existing
        // file untouched.
        try { File.WriteAllText(path, JsonSerializer.Serialize(value, Json)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException)
        { throw new DiagnosticWriteException(path, error); }
    }
    /// <summary>
    /// stage serves as both report prefix and Data key; a second failure at the same stage
    /// overwrites the Data entry but adds another report line.
    /// </summary>
    internal static void PreserveSecondary(Exception primary, ProbeReport report,
        string stage, Action action)
    {
        try { action(); }
        catch (Exception error)
        {
            var detail = stage + ": " + error;
            report.SecondaryFailures.Add(detail);
            primary.Data[stage] = detail;
        }
    }
    internal static string Hash(string path) => DrawingSnapshot.HashFile(path);
}
/// <summary>
/// Derives from IOException, so handlers catching IOException also catch it, and the inner
/// exception keeps the original cause.
/// </summary>
internal sealed class DiagnosticWriteException(string path, Exception inner)
    : IOException("诊断文件写入失败：" + path, inner);
internal sealed record TextFontResolution(
    string StyleName, string? SourceFont, string? SourceBigFont,
    bool MissingFont, bool MissingBigFont, string SelectedFont,
    string? SelectedBigFont, string Status);
/// <summary>
/// Mutable state filled in during a run; Status "running" and Stage "bootstrap" stand until the
/// probe updates them.
/// </summary>
internal sealed class ProbeReport
{
    public string Schema { get; set; } = "dwg-preview.v1";
    public string Status { get; set; } = "running";
    public string Stage { get; set; } = "bootstrap";
    /// <summary>
    /// These strings have no initializer and stay null until set, which the serializer writes as
    /// JSON null.
    /// </summary>
    public string LifecycleStage { get; set; }
    public string AdapterName { get; set; }
    public string AdapterEngine { get; set; }
    public bool SupportsSourceAssociation { get; set; }
    public List<string> SecondaryFailures { get; set; } = new();
    public string SourcePath { get; set; } = "";
    public string SourceFormat { get; set; } = "dwg";
    public string SourceReferenceKind { get; set; } = "dwg_handle";
    public string RuntimeDirectory { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public string CopySha256 { get; set; } = "";
    public string SourceAfterSha256 { get; set; } = "";
    public string CopyAfterSha256 { get; set; } = "";
    public NativeDocumentHeader? NativeDocument { get; set; }
    public double ElapsedMs { get; set; }
    public double BackgroundPreparationMs { get; set; }
    public Dictionary<string, double> StageTimingsMs { get; set; } = new();
    public string InputAuditStatus { get; set; }
    public int InputAuditThreadId { get; set; }
    public int DisposeAuditThreadId { get; set; }
    public int ElementCount { get; set; }
    public int SceneElementCount { get; set; }
    public int DrawObjectCount { get; set; }
    public int HiddenElements { get; set; }
    public string GlVersion { get; set; }
    public string GlRenderer { get; set; }
    public Dictionary<string, int> SceneElementTypes { get; set; } = new();
    public Dictionary<string, int> ElementTypes { get; set; } = new();
    public Dictionary<string, int> NativeTypes { get; set; } = new();
    public string[] ReaderErrors { get; set; } = Array.Empty<string>();
    public string[] ViewBoundsExclusions { get; set; } = Array.Empty<string>();
    public List<string> ViewWarnings { get; set; } = new();
    public List<TextFontResolution> TextFonts { get; set; } = new();
    public List<string> EmptyDrawElements { get; set; } = new();
    public List<object> Images { get; set; } = new();
    public List<object> HatchDiagnostics { get; set; } = new();
    public int ZeroAreaSourceHatches { get; set; }
    public bool PreviewComplete { get; set; }
    public bool FullMappingAvailable { get; set; }
    public PreviewOptions Options { get; set; } = new();
    public string[] GeometryIssues { get; set; } = Array.Empty<string>();
    public string[] PreviewWarnings { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Stay null unless a failure is recorded into the report.
    /// </summary>
    public string? FailureType { get; set; }
    public string? FailureMessage { get; set; }
    public string? FailureStack { get; set; }
}
