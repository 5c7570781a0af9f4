/*
 * Loads a drawing from extraction results that an external console host wrote next to the drawing
 * copy, after checking them against the request that started the run. The request, result and
 * payload sit in a CoreConsole folder beside the copy. ReadVerified links them by request id,
 * source SHA-256, payload length and hash, host version and entity count, then passes the payload
 * to ExtractionCadAdapter.ParseDocument. Parse only reads, so the extraction must already have
 * run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DwgPreview.AlbeDor.Adapters
{
    internal sealed class CoreConsoleCadAdapter : ICadDocumentAdapter
    {
        public string Name => "AutoCAD 2026 Core Console";
        public CadEngineType EngineType => CadEngineType.CoreConsole;
        public CadAdapterCapabilities Capabilities => new CadAdapterCapabilities(false, false, true, false,
            "AutoCAD 2026 extraction in a separate process; AlbeDor construction on the owning STA");
        public bool CanHandle(string filePath) => Path.GetExtension(filePath).ToLowerInvariant() is ".dwg" or ".dxf";
        /// <summary>
        /// Always reports available; missing results are detected later in Parse.
        /// </summary>
        public bool IsAvailable(out string unavailabilityReason) { unavailabilityReason = null; return true; }

        public CadParseResult Parse(string copyPath, ProbeReport report)
        {
            // Must run on an STA thread, where the document is built.
            RuntimeBootstrap.RequireSta();
            report.Stage = "verify_core_console_result";
            // With no result file the extraction has not run, so the caller is pointed to the
            // asynchronous load path.
            if (!File.Exists(Path.Combine(Path.GetDirectoryName(copyPath), CoreConsoleProtocol.DirectoryName, CoreConsoleProtocol.ResultFile)))
                throw new NotSupportedException("Core Console 需要异步提取；请使用 AlbeDorPreviewSession.LoadAsync 或 PreviewControl.ReloadAsync。");
            return ExtractionCadAdapter.ParseDocument(copyPath, CoreConsoleProtocol.ReadVerified(copyPath), report);
        }
    }

    internal static class CoreConsoleProtocol
    {
        internal const string DirectoryName = "CoreConsole";
        internal const string RequestFile = "Request.json";
        internal const string ResultFile = "Result.json";
        internal const string ExtractionFile = "Drawing.cadjson";
        internal const string RequestEnvironment = "DWG_PREVIEW_CORE_CONSOLE_REQUEST";
        /// <summary>
        /// Snake-case names match the files' property names, and unknown properties make
        /// deserialization throw instead of being ignored.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true,
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
        };

        internal static void WriteNew<T>(string path, T value)
        {
            // CreateNew throws if the file already exists, so an earlier request or result is
            // never overwritten.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            JsonSerializer.Serialize(stream, value, Json);
        }

        internal static CoreConsoleRequest ReadRequest(string path)
        {
            CoreConsoleRequest request = JsonSerializer.Deserialize<CoreConsoleRequest>(File.ReadAllText(path), Json)
                ?? throw new InvalidDataException("缺少 Core Console 请求。");
            // Accepts only the v1 request schema, an id in the 32-hex-digit N GUID format, a fully
            // qualified .dwg or .dxf path and a 64-character hex SHA-256.
            if (request.Schema != "dwg-preview.core-console.request.v1" || !Guid.TryParseExact(request.Id, "N", out _)
                || string.IsNullOrWhiteSpace(request.InputPath) || !PreviewCompatibility.IsPathFullyQualified(request.InputPath)
                || Path.GetExtension(request.InputPath).ToLowerInvariant() is not (".dwg" or ".dxf")
                || request.SourceSha256 is not { Length: 64 } || request.SourceSha256.Any(character => !Uri.IsHexDigit(character)))
                throw new InvalidDataException("无效的 Core Console 请求身份。");
            return request;
        }

        internal static ExtractedCadDocument ReadVerified(string copyPath)
        {
            string directory = Path.Combine(Path.GetDirectoryName(copyPath), DirectoryName);
            CoreConsoleRequest request = ReadRequest(Path.Combine(directory, RequestFile));
            // Ties the request to this exact copy: the same full path, ignoring case, and the same
            // content hash.
            if (!Path.GetFullPath(request.InputPath).Equals(Path.GetFullPath(copyPath), StringComparison.OrdinalIgnoreCase)
                || Hash(copyPath) != request.SourceSha256)
                throw new InvalidDataException("Core Console 请求与本次图纸快照不一致。");
            CoreConsoleResult result = JsonSerializer.Deserialize<CoreConsoleResult>(File.ReadAllText(Path.Combine(directory, ResultFile)), Json)
                ?? throw new InvalidDataException("缺少 Core Console 结果。");
            // The result must repeat the request id and hash; any status other than completed,
            // including the default failed, stops the load with the host's error text.
            if (result.Id != request.Id || result.SourceSha256 != request.SourceSha256 || result.Schema != "dwg-preview.core-console.result.v1") throw new InvalidDataException("Core Console 返回了其他任务或其他版本的图纸结果。");
            if (result.Status != "completed") throw new InvalidDataException("Core Console 提取失败：" + result.Error);
            string extractionPath = Path.Combine(directory, ExtractionFile);
            // The payload's length and hash must both match the values the result recorded.
            if (new FileInfo(extractionPath).Length != result.ExtractionLength || Hash(extractionPath) != result.ExtractionSha256)
                throw new InvalidDataException("Core Console 提取载荷的长度或摘要不匹配。");
            ExtractedCadDocument document = ExtractedCadDocument.FromJson(File.ReadAllText(extractionPath));
            // FromJson accepts any supported schema, but only v2 passes here, and the header must
            // repeat the request id, hash and host version, with as many model-space entities as
            // the result counted.
            if (document.Schema != "dwg-preview.extraction.v2" || document.Header.RequestId != request.Id || document.Header.SourceSha256 != request.SourceSha256
                || document.Header.HostVersion != result.HostVersion || document.ModelSpace.Count != result.EntityCount)
                throw new InvalidDataException("Core Console 提取数据的来源或实体计数不匹配。");
            return document;
        }

        internal static string Hash(string path)
        {
            // Read, write and delete sharing lets the hash be taken while another handle still has
            // the file open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return PreviewCompatibility.Sha256(stream);
        }
    }

    internal sealed class CoreConsoleRequest
    {
        public string Schema { get; set; } = "dwg-preview.core-console.request.v1";
        public string Id { get; set; } = "";
        public string InputPath { get; set; } = "";
        public string SourceSha256 { get; set; } = "";
    }

    internal sealed class CoreConsoleResult
    {
        public string Schema { get; set; } = "dwg-preview.core-console.result.v1";
        public string Id { get; set; } = "";
        /// <summary>
        /// A result file with no status keeps this default and is treated as failed.
        /// </summary>
        public string Status { get; set; } = "failed";
        public string SourceSha256 { get; set; } = "";
        public string HostVersion { get; set; } = "";
        public string ExtractionSha256 { get; set; }
        public long ExtractionLength { get; set; }
        public int EntityCount { get; set; }
        public string Error { get; set; }
    }
}
