/*
 * Loads a CAD extraction file into an AlbeDor document and fills a ProbeReport along the way.
 * CanHandle accepts files by extension, or a ".json" file whose source format is "cad_extraction".
 * Parse reads the file on the STA thread and passes the parsed extraction to ParseDocument.
 * ParseDocument initializes the SDK, builds a document from the default template, converts each
 * model-space entity and records counts and issues. report.Stage is set before each step, so a
 * failure leaves the last stage reached. Diagnostics are written next to the copied file whether
 * loading succeeds or nothing converts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.Core;

namespace DwgPreview.AlbeDor.Adapters
{
    internal sealed class ExtractionCadAdapter : ICadDocumentAdapter
    {
        public string Name => "CAD Extraction File Loader";
        public CadEngineType EngineType => CadEngineType.CoreConsole;
        /// <summary>
        /// A new capabilities record is built on each access; background-thread support is declared
        /// false, in line with the STA checks in Parse.
        /// </summary>
        public CadAdapterCapabilities Capabilities => new(
            CanParseInProcess: true,
            SupportsBackgroundThread: false,
            RequiresExternalHost: false,
            SupportsSourceAssociation: false,
            EngineDescription: "Existing dwg-preview.extraction.v1/v2 file -> AlbeDor model on the owning STA");

        public bool CanHandle(string filePath)
        {
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            // The lowered extension makes ".cadjson" and ".caddata" match in any case; a ".json"
            // file must also pass the source-format check, otherwise this adapter declines it.
            return extension == ".cadjson" || extension == ".caddata" ||
                (Path.GetExtension(filePath).Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                 DrawingInput.SourceFormatOf(filePath) == "cad_extraction");
        }

        public bool IsAvailable(out string? unavailabilityReason)
        {
            // No engine or host is probed, so the adapter always reports itself available.
            unavailabilityReason = null;
            return true;
        }

        public CadParseResult Parse(string copyPath, ProbeReport report)
        {
            // Loading must run on the STA thread that owns the AlbeDor model.
            RuntimeBootstrap.RequireSta();

            report.Stage = "validate_extraction_data";
            var extracted = ExtractedCadDocument.FromJson(File.ReadAllText(copyPath));

            return ParseDocument(copyPath, extracted, report);
        }

        internal static CadParseResult ParseDocument(string copyPath, ExtractedCadDocument extracted, ProbeReport report)
        {
            // Checked again here because this internal entry point can be called without going
            // through Parse.
            RuntimeBootstrap.RequireSta();

            report.Stage = "albedor_initialize";
            RuntimeBootstrap.InitializeSdk();

            report.Stage = "default_template";
            RuntimeBootstrap.ValidateDefaultTemplate();

            report.Stage = "build_extraction_document";
            var document = LcDocument.CreateByTemplate(null);
            // Removes whatever the template put in model space, so the document holds only
            // converted entities.
            document.ModelSpace.Elements.Clear();

            var builder = new ExtractionModelBuilder(document, extracted);
            builder.InitializeLayers();

            var entities = new List<SourceEntity>();
            var converted = new List<LcElement>();
            foreach (var entity in extracted.ModelSpace)
            {
                // Handles are upper-cased and NativeType wins over Type; missing Bounds becomes an
                // empty array while a missing Normal stays null.
                var source = new SourceEntity
                {
                    Handle = entity.Handle.ToUpperInvariant(),
                    Type = entity.NativeType ?? entity.Type,
                    Layer = entity.Layer,
                    Bounds = entity.Bounds?.ToArray() ?? Array.Empty<double>(),
                    Normal = entity.Normal?.ToArray()
                };
                // Added for every entity whether or not it converts, so GeometryIssues gets at
                // least one line per entity.
                source.Issues.Add("Extracted handles/extents have no independently qualified DWG native geometry facts");

                try
                {
                    var element = builder.Convert(entity, source.PreviewIssues);
                    document.ModelSpace.Elements.Add(element);
                    converted.Add(element);
                    source.AlbeDorId = element.Id;
                    source.ConvertedType = element.GetType().Name;
                    DrawingBounds.Capture(element, source);
                }
                catch (Exception exception)
                {
                    // A failed entity is still added to entities, without AlbeDorId or
                    // ConvertedType, and the loop moves on.
                    source.PreviewIssues.Add($"Entity conversion failed: {exception.GetType().Name}: {exception.Message}");
                }

                entities.Add(source);
            }

            var audit = new AuditedDrawing(entities, converted);
            // Counts source entities, not successes: 10 entities with 2 failures give ElementCount
            // 10 but ElementTypes totals of 8.
            report.ElementCount = extracted.ModelSpace.Count;
            // Counts only converted elements keyed by AlbeDor type, while NativeTypes counts
            // every source entity, so the two totals differ by the number of failed conversions.
            report.ElementTypes = converted.GroupBy(element => element.GetType().Name)
                .ToDictionary(group => group.Key, group => group.Count());
            report.NativeTypes = entities.GroupBy(source => source.Type)
                .ToDictionary(group => group.Key, group => group.Count());
            report.ReaderErrors = builder.ResourceIssues.Distinct().ToArray();
            report.GeometryIssues = entities.SelectMany(source => source.Issues.Select(issue => $"{source.Handle}: {issue}")).ToArray();
            report.FullMappingAvailable = false;

            // An empty model space skips this and loads as an empty document; only input that
            // yields no converted element fails.
            if (extracted.ModelSpace.Count > 0 && converted.Count == 0)
            {
                var exception = new InvalidDataException("CAD 提取文件包含实体，但没有可转换的图形；详情见 SourceEntities.json。");
                // Diagnostics are still saved before the throw, so the per-entity failure details
                // stay available.
                ProbeIo.PreserveSecondary(exception, report, "diagnostics_write", () =>
                    DrawingLoader.SaveDiagnostics(Path.GetDirectoryName(copyPath)!, audit, report));
                throw exception;
            }

            DrawingLoader.SaveDiagnostics(Path.GetDirectoryName(copyPath)!, audit, report);
            report.Stage = "loaded_extraction_data";
            return new CadParseResult(document, audit);
        }
    }
}
