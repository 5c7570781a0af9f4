/*
 * Loads native AlbeDor documents, meaning .ldwg files or AlbeDor-format JSON, through LoadManager.
 * It wraps each result in an AuditedDrawing whose source entries carry local element IDs instead
 * of DWG handles. Parse requires an STA thread, validates the JSON, initializes the SDK and loads
 * the document. It then builds a source record with bounds for each element and fills the
 * ProbeReport with counts, serialization issues and the flag that full mapping is unavailable.
 * Diagnostics are saved beside the copy.
 */
using System;
using System.IO;
using System.Linq;
using AlbeDor.Core;

namespace DwgPreview.AlbeDor.Adapters
{
    internal sealed class NativeJsonCadAdapter : ICadDocumentAdapter
    {
        public string Name => "AlbeDor Native LDWG/JSON Loader";
        public CadEngineType EngineType => CadEngineType.NativeJson;
        /// <summary>
        /// Parses in process but not on a background thread, which matches the STA requirement in
        /// Parse; it needs no external host and offers no source association.
        /// </summary>
        public CadAdapterCapabilities Capabilities => new(true, false, false, false, "AlbeDor LoadManager native document reader");

        public bool CanHandle(string filePath)
        {
            // Only .ldwg files and JSON files identified as AlbeDor JSON are accepted; any other
            // .json is left for other adapters.
            string extension = Path.GetExtension(filePath);
            return extension.Equals(".ldwg", StringComparison.OrdinalIgnoreCase) ||
                   (extension.Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                    DrawingInput.SourceFormatOf(filePath) == "albedor_json");
        }
        /// <summary>
        /// Always available, since this adapter reports no external dependency.
        /// </summary>
        public bool IsAvailable(out string unavailabilityReason) { unavailabilityReason = null; return true; }

        public CadParseResult Parse(string copyPath, ProbeReport report)
        {
            RuntimeBootstrap.RequireSta();
            // report.Stage is set before each step, so if a step throws, the report names the step
            // that failed.
            report.Stage = "validate_albedor_json"; report.NativeDocument = DrawingInput.InspectNativeJson(copyPath);
            report.Stage = "albedor_initialize"; RuntimeBootstrap.InitializeSdk();
            report.Stage = "albedor_json_read";
            LcDocument document = LoadManager.Load(copyPath, false, false) ?? throw new InvalidDataException("AlbeDor 未能读取此 LDWG/JSON 文档，请检查文档结构和序列化版本。");
            var elements = document.ModelSpace.Elements.ToList();
            // An empty model space is an error only when the file declared at least one element; a
            // document with no declared count, or a count of zero, loads with no elements.
            if (elements.Count == 0 && report.NativeDocument?.DeclaredElementCount is > 0)
                throw new InvalidDataException("AlbeDor 未还原文件中声明的模型空间元素，请查看序列化诊断。");
            var audited = new AuditedDrawing(elements.Select(element =>
            {
                // Handles are prefixed with "lc:" because these are local AlbeDor IDs, not DWG
                // handles.
                var source = new SourceEntity { Handle = "lc:" + element.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), Type = element.GetType().Name, Layer = element.Layer, AlbeDorId = element.Id, ConvertedType = element.GetType().Name };
                var bounds = DrawingBounds.Capture(element, source);
                // The six values are min x, y, z and then max x, y, z, with z fixed at 0. An
                // element for which Capture returns null gets no bounds.
                if (bounds is not null) source.Bounds = new[] { bounds.Min.X, bounds.Min.Y, 0, bounds.Max.X, bounds.Max.Y, 0 };
                source.Issues.Add("AlbeDor JSON uses local element IDs; DWG source association is unavailable");
                return source;
            }).ToList(), elements);
            report.ElementCount = elements.Count;
            // For example, three elements of one type and one of another give counts 3 and 1,
            // keyed by their runtime type names.
            report.ElementTypes = elements.GroupBy(element => element.GetType().Name).ToDictionary(group => group.Key, group => group.Count());
            // The issues are read just after Load and formatted as "section: message".
            report.ReaderErrors = LoadManager.LastSerializationIssues.Select(issue => issue.Section + ": " + issue.Message).ToArray();
            report.GeometryIssues = new[] { "LDWG/JSON uses AlbeDor element IDs; DWG source association is unavailable" };
            report.FullMappingAvailable = false;
            // The diagnostics go into the directory that holds copyPath.
            DrawingLoader.SaveDiagnostics(Path.GetDirectoryName(copyPath), audited, report);
            report.Stage = "loaded_albedor_json";
            return new CadParseResult(document, audited);
        }
    }
}
