/*
 * Reads a DWG or DXF copy with ACadSharp and turns it into an AlbeDor document plus audit data,
 * recording progress and findings in a ProbeReport. Reading and conversion are separate steps.
 * ReadInput parses under a process-wide one-at-a-time gate with cooperative cancellation and
 * returns a prepared input. That input's BuildModel later runs ConvertToModel, which demands an
 * STA thread. Parse runs both steps back to back without cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ACadSharp;
using ACadSharp.IO;
using AlbeDor.Core;
using AlbeDor.Core.Elements;

namespace DwgPreview.AlbeDor.Adapters;

/// <summary>
/// The pure-managed ACadSharp reader. Its only public result is a constructed
/// AlbeDor model and the normal audit/report outputs.
/// </summary>
internal sealed class AcadSharpCadAdapter : ICadDocumentAdapter {
    public string Name => "ACadSharp DWG/DXF Parser";
    public CadEngineType EngineType => CadEngineType.AcadSharp;

    public CadAdapterCapabilities Capabilities => new(
        true, false, false, false,
        "ACadSharp pure managed in-process DWG/DXF reader -> AlbeDor model on the owning STA");

    public bool CanHandle(string filePath) {
        // Lower-casing makes the match case-insensitive, so "PLAN.DWG" is accepted; a path with no
        // extension yields an empty string and is rejected.
        string extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        return extension is ".dwg" or ".dxf";
    }

    public bool IsAvailable(out string unavailabilityReason) {
        /* Reject a dynamically emitted assembly that only carries the ACadSharp name. */
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            if (assembly.IsDynamic &&
                string.Equals(assembly.GetName().Name, "ACadSharp",
                    StringComparison.OrdinalIgnoreCase)) {
                unavailabilityReason = "仅加载同名模拟程序集，ACadSharp 后端不可用。";
                return false;
            }
        }
        // Resolving LinkedEngineType can fail to load the assembly; that exception is caught below
        // and its message becomes the reason.
        try {
            var type = LinkedEngineType;
            if (type is null || type.Assembly.IsDynamic) {
                unavailabilityReason = "未找到有效的 ACadSharp 引擎类型。";
                return false;
            }
            unavailabilityReason = null;
            return true;
        }
        catch (Exception ex) {
            unavailabilityReason = "ACadSharp 引擎不可用: " + ex.Message;
            return false;
        }
    }

    public CadParseResult Parse(string copyPath, ProbeReport report) {
        // Both steps run on the caller's thread, which must be STA because ConvertToModel checks
        // again.
        RuntimeBootstrap.RequireSta();
        report.Stage = "acadsharp_read";
        return ReadInput(copyPath, CancellationToken.None).BuildModel(report);
    }

    /// <summary>
    /// Static, so at most one ACadSharp read runs at a time across every instance and thread; other
    /// callers block in ReadInput.
    /// </summary>
    private static readonly SemaphoreSlim ReaderGate = new(1, 1);

    internal static IPreparedCadInput ReadInput(string copyPath, CancellationToken cancellationToken) {
        // Wait sits outside the try: if it throws on cancellation the gate was never taken, so the
        // finally must not release it.
        ReaderGate.Wait(cancellationToken);
        try {
            var readerNotifications = new List<string>();
            // The reader calls this per notification; throwing on cancellation aborts the read
            // from inside ACadSharp, and only warnings and errors are kept.
            NotificationEventHandler notification = (_, e) => {
                cancellationToken.ThrowIfCancellationRequested();
                if (e.NotificationType is NotificationType.Warning or NotificationType.Error)
                    readerNotifications.Add(e.Message);
            };
            using var source = new CancellableReadStream(
                copyPath, System.IO.FileShare.Read, cancellationToken);
            CadDocument cadDoc;
            // Only a .dxf extension, in any case, picks the DXF reader; every other extension goes
            // to the DWG reader.
            if (System.IO.Path.GetExtension(copyPath).Equals(".dxf", StringComparison.OrdinalIgnoreCase)) {
                using var reader = new DxfReader(source, notification);
                cadDoc = reader.Read();
            } else {
                using var reader = new DwgReader(source, notification);
                cadDoc = reader.Read();
            }
            // A cancellation arriving after the last notification still discards the parsed
            // document.
            cancellationToken.ThrowIfCancellationRequested();
            return new PreparedInput(copyPath, cadDoc, readerNotifications.ToArray());
        }
        finally { ReaderGate.Release(); }
    }

    /// <summary>
    /// Lets conversion run later than reading; ReadInput has no STA requirement but BuildModel
    /// does.
    /// </summary>
    private sealed record PreparedInput(
        string CopyPath, CadDocument Document, string[] Notifications
    ) : IPreparedCadInput {
        public CadEngineType EngineType => CadEngineType.AcadSharp;
        public CadParseResult BuildModel(ProbeReport report) =>
            ConvertToModel(CopyPath, Document, Notifications, report);
    }

    private static CadParseResult ConvertToModel(
        string copyPath, CadDocument cadDoc, string[] readerNotifications, ProbeReport report
    ) {
        RuntimeBootstrap.RequireSta();
        // Each step sets report.Stage first, so after a failure the stage names the step that
        // threw.
        report.Stage = "albedor_initialize";
        RuntimeBootstrap.InitializeSdk();
        report.Stage = "default_template";
        RuntimeBootstrap.ValidateDefaultTemplate();
        string output = System.IO.Path.GetDirectoryName(copyPath);
        // The report is written beside the copy before conversion, so it exists even if conversion
        // throws.
        ProbeIo.SaveReport(output, report);
        report.Stage = "acadsharp_convert";
        LcDocument document = LcDocument.CreateByTemplate();
        // Template model-space elements are removed so the model holds only converted entities.
        document.ModelSpace.Elements.Clear();
        var builder = new AcadSharpModelBuilder(document, cadDoc);
        // Reader messages are seeded here, so ReaderErrors carries both sources, with exact
        // duplicates removed by Distinct.
        builder.ResourceIssues.AddRange(readerNotifications);
        builder.InitializeResources();
        var (sources, elements) = builder.BuildModelSpace();
        var audit = new AuditedDrawing(sources, elements);
        report.ElementCount = elements.Count;
        report.ElementTypes = elements.GroupBy(e => e.GetType().Name)
            .ToDictionary(g => g.Key, g => g.Count());
        report.NativeTypes = sources.GroupBy(s => s.Type)
            .ToDictionary(g => g.Key, g => g.Count());
        report.ReaderErrors = builder.ResourceIssues.Distinct().ToArray();
        // One entry per entity with issues, e.g. handle 1A with issues a and b becomes "1A: a; b".
        report.GeometryIssues = sources
            .Where(s => s.Issues.Count > 0)
            .Select(s => $"{s.Handle}: {string.Join("; ", s.Issues)}")
            .ToArray();
        report.FullMappingAvailable = false;
        // Entities read but none converted is a failure: diagnostics are still written, guarded by
        // PreserveSecondary under the diagnostics_write stage, and the error is then thrown.
        if (cadDoc.ModelSpace.Entities.Count > 0 && elements.Count == 0) {
            var error = new System.IO.InvalidDataException(
                "ACadSharp 读取到图元，但未能转换为 AlbeDor 实体；详情见 SourceEntities.json。");
            ProbeIo.PreserveSecondary(error, report, "diagnostics_write", () =>
                DrawingLoader.SaveDiagnostics(output, audit, report));
            throw error;
        }
        DrawingLoader.SaveDiagnostics(output, audit, report);
        report.Stage = "converted_model";
        return new CadParseResult(document, audit);
    }

    /// <summary>The ACadSharp type whose assembly backs this adapter.</summary>
    internal static System.Type LinkedEngineType => typeof(CadDocument);
}
