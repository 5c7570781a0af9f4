/*
 * Reads a DWG or DXF file with the ACadSharp library, rebuilds its model space as an AlbeDor
 * document, and records diagnostics along the way. IsAvailable rejects a runtime-generated
 * assembly that only borrows the ACadSharp name. Parse must run on the STA. It advances
 * report.Stage at each step and saves the report before reading. Reader warnings and errors go
 * into the model builder's issue list, so one report holds both kinds of problem. A drawing whose
 * entities all fail to convert gets its diagnostics written and then fails with
 * InvalidDataException; otherwise the parse result pairs the document with its audit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AlbeDor.Core;

namespace DwgPreview.AlbeDor.Adapters;
/// <summary>
/// ACadSharp pure-managed reader host. Reads DWG/DXF on the Application STA, converts to AlbeDor,
/// and merges primary/converted evidence with DrawingLoader.SaveDiagnostics.
/// </summary>
internal sealed class AcadSharpCadAdapter : ICadDocumentAdapter
{
    public string Name => "ACadSharp DWG/DXF Parser";
    public CadEngineType EngineType => CadEngineType.AcadSharp;
    public CadAdapterCapabilities Capabilities => new(
        true,
        false,
        false,
        false,
        "ACadSharp pure managed in-process DWG/DXF reader -> AlbeDor model on the owning STA");

    /// <summary>
    /// Matches extensions case-insensitively, so ".DWG" and ".dxf" both qualify; every other
    /// extension is refused.
    /// </summary>
    public bool CanHandle(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext == ".dwg" || ext == ".dxf";
    }

    public bool IsAvailable(out string unavailabilityReason)
    {
        // 不得因为同一进程中存在名为 ACadSharp 的模拟程序集就将真实引擎判为可用。
        foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
        {
            // A dynamic assembly named ACadSharp is built at run time, not loaded from the
            // library, so its presence alone marks the engine unavailable.
            if (loaded.IsDynamic && string.Equals(loaded.GetName().Name, "ACadSharp", StringComparison.OrdinalIgnoreCase))
            {
                unavailabilityReason = "仅加载同名模拟程序集，ACadSharp 后端不可用。";
                return false;
            }
        }
        try
        {
            // Reading LinkedEngineType touches an ACadSharp type, so a missing or unloadable
            // library surfaces as an exception caught below rather than as a false result.
            var engineType = LinkedEngineType;
            if (engineType is null || engineType.Assembly.IsDynamic)
            {
                unavailabilityReason = "未找到有效的 ACadSharp 引擎类型。";
                return false;
            }
            unavailabilityReason = null;
            return true;
        }
        catch (Exception ex)
        {
            unavailabilityReason = "ACadSharp 引擎不可用: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// In-process read on the Application STA only.
    /// </summary>
    public CadParseResult Parse(string copyPath, ProbeReport report)
    {
        RuntimeBootstrap.RequireSta();
        report.Stage = "albedor_initialize";
        RuntimeBootstrap.InitializeSdk();
        report.Stage = "default_template";
        RuntimeBootstrap.ValidateDefaultTemplate();
        report.Stage = "acadsharp_read";
        // Diagnostics are written beside the working copy, and saving the report here puts the
        // read stage on disk before the reader runs.
        var output = Path.GetDirectoryName(copyPath)!;
        ProbeIo.SaveReport(output, report);

        var readerNotifications = new List<string>();
        ACadSharp.IO.NotificationEventHandler notificationHandler = (_, e) =>
        {
            // Only warnings and errors are kept; other notification types are ignored.
            if (e.NotificationType is ACadSharp.IO.NotificationType.Warning or ACadSharp.IO.NotificationType.Error)
                readerNotifications.Add(e.Message);
        };

        ACadSharp.CadDocument acadDoc;
        // Only ".dxf" selects the DXF reader; every other extension, ".dwg" included, goes to the
        // DWG reader.
        if (Path.GetExtension(copyPath).ToLowerInvariant() == ".dxf")
        {
            using var reader = new ACadSharp.IO.DxfReader(copyPath, notificationHandler);
            acadDoc = reader.Read();
        }
        else
        {
            using var reader = new ACadSharp.IO.DwgReader(copyPath, notificationHandler);
            acadDoc = reader.Read();
        }

        report.Stage = "acadsharp_convert";
        // Model space is cleared after creation so the document holds only the elements the
        // builder converts.
        var albeDorDoc = LcDocument.CreateByTemplate(null!);
        albeDorDoc.ModelSpace.Elements.Clear();
        var builder = new AcadSharpModelBuilder(albeDorDoc, acadDoc);
        // Reader messages are added before InitializeResources so they share one issue list with
        // resource problems found while building.
        builder.ResourceIssues.AddRange(readerNotifications);
        builder.InitializeResources();
        var (source, converted) = builder.BuildModelSpace();

        var audit = new AuditedDrawing(source, converted);
        report.ElementCount = converted.Count;
        // Converted elements are counted per runtime class name, for example {"LcLine": 12,
        // "LcArc": 3}.
        report.ElementTypes = converted
            .GroupBy(e => e.GetType().Name)
            .ToDictionary(g => g.Key, g => g.Count());
        report.NativeTypes = source.GroupBy(s => s.Type).ToDictionary(g => g.Key, g => g.Count());
        // Distinct drops repeated messages, such as the same warning raised once by the reader and
        // again by the builder.
        report.ReaderErrors = builder.ResourceIssues.Distinct().ToArray();
        // Each source entity with issues yields one entry, its handle followed by its issues
        // joined with "; ".
        report.GeometryIssues = source
            .Where(s => s.Issues.Count > 0)
            .Select(s => $"{s.Handle}: {string.Join("; ", s.Issues)}")
            .ToArray();
        report.FullMappingAvailable = false;
        // Only a complete loss fails: partial conversion, or an empty model space in the source,
        // still returns a result.
        if (acadDoc.ModelSpace.Entities.Count > 0 && converted.Count == 0)
        {
            var convertFailure = new InvalidDataException(
                "ACadSharp 读取到图元，但未能转换为 AlbeDor 实体；详情见 SourceEntities.json。");
            // The diagnostics write runs through ProbeIo.PreserveSecondary under the
            // "diagnostics_write" label before the conversion error is thrown.
            ProbeIo.PreserveSecondary(convertFailure, report, "diagnostics_write",
                () => DrawingLoader.SaveDiagnostics(output, audit, report));
            throw convertFailure;
        }

        DrawingLoader.SaveDiagnostics(output, audit, report);
        report.Stage = "converted_model";
        return new CadParseResult(albeDorDoc, audit);
    }

    internal static Type LinkedEngineType => typeof(ACadSharp.CadDocument);
}
