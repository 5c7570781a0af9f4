/*
 * Data shapes for exporting a diagnostic report. The serializable document orders the export time
 * before the session snapshot, and the result object carries the paths of the written HTML, JSON,
 * text and zip files.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics
{
    [DataContract]
    public sealed class DiagnosticReportDocument
    {
        [DataMember(Order = 0)] public string ExportedAt { get; set; } = "";
        [DataMember(Order = 1)] public DiagnosticSessionSnapshot Session { get; set; } = new DiagnosticSessionSnapshot();
    }

    /// <summary>
    /// Immutable, since all five paths are set once in the constructor and exposed through getters
    /// only.
    /// </summary>
    public sealed class ReportExportResult
    {
        public ReportExportResult(string directory, string html, string json, string text, string zip)
        { Directory = directory; HtmlPath = html; JsonPath = json; TextPath = text; ZipPath = zip; }
        public string Directory { get; }
        public string HtmlPath { get; }
        public string JsonPath { get; }
        public string TextPath { get; }
        public string ZipPath { get; }
    }

}
