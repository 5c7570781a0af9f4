/*
 * Describes each source entity of a loaded drawing, reads the drawing through a resolved adapter,
 * writes diagnostics and computes the automatic view range. Read fills format and adapter fields
 * on the shared ProbeReport before parsing. SaveDiagnostics merges reader, view and per-source
 * warnings and writes SourceEntities.json. DrawingBounds.Of captures each element's converted
 * bounds into its source and fits the view to the finite boxes, adding its warnings to the same
 * report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DwgPreview.AlbeDor.Adapters;
using AlbeDor.Core;
using AlbeDor.MathLib;

namespace DwgPreview.AlbeDor;

internal sealed record DimensionSource(double Measurement, string? TextOverride, string? BlockName);

internal sealed class EntityFact
{
    public string Handle { get; set; } = "";
    public string Type { get; set; } = "";
    public string Layer { get; set; } = "";
    public double[] Bounds { get; set; } = [];
    public double[] Coordinates { get; set; } = [];
    public double[] Scalars { get; set; } = [];
    public int[] Structure { get; set; } = [];
}

internal sealed class SourceEntity
{
    public DimensionSource? Dimension { get; set; }
    public string Handle { get; set; } = "";
    public string Type { get; set; } = "";
    public string Layer { get; set; } = "";
    public double[] Bounds { get; set; } = [];
    /// <summary>
    /// Source bounds are checked as three-dimensional, while converted bounds use two dimensions.
    /// </summary>
    public string BoundsState => DiagnosticNumbers.BoundsState(Bounds, 3);
    public EntityFact? Fact { get; set; }
    public string? ExtentsError { get; set; }
    public List<DrawDiagnostic> DrawDetails { get; set; } = [];
    public double[]? Normal { get; set; }
    public int[][]? LoopCounts { get; set; }
    public double[][][]? LoopVertices { get; set; }
    public string[][]? LoopCurveTypes { get; set; }
    /// <summary>
    /// Names of the fields holding a NaN or infinite value, listed in a fixed order; null fields
    /// are skipped.
    /// </summary>
    public string[] NonFiniteFields => new[]
    {
        Bounds.Any(value => !PreviewCompatibility.IsFinite(value)) ? "bounds" : null,
        ConvertedBounds?.Any(value => !PreviewCompatibility.IsFinite(value)) == true ? "converted_bounds" : null,
        Normal?.Any(value => !PreviewCompatibility.IsFinite(value)) == true ? "normal" : null,
        LoopVertices?.SelectMany(loop => loop).SelectMany(vertex => vertex).Any(value => !PreviewCompatibility.IsFinite(value)) == true ? "loop_vertices" : null,
        DrawDetails.Any(detail => detail.Matrix?.Any(value => !PreviewCompatibility.IsFinite(value)) == true) ? "draw_details.matrix" : null
    }.Where(name => name is not null).Select(name => name!).ToArray();
    public List<string> Issues { get; set; } = [];
    public List<string> PreviewIssues { get; set; } = [];
    public string? ConvertedType { get; set; }
    public long? AlbeDorId { get; set; }
    public bool? Renderable { get; set; }
    public bool? Visible { get; set; }
    /// <summary>
    /// Zero-area hatches are left out of the automatic-fit exclusion warnings.
    /// </summary>
    public bool ZeroAreaHatch { get; set; }
    public double[]? ConvertedBounds { get; set; }
    public string ConvertedBoundsState => DiagnosticNumbers.BoundsState(ConvertedBounds, 2);
    public string? DrawAction { get; set; }
    public int PrimitiveCount { get; set; }
}

internal sealed record AuditedDrawing(List<SourceEntity> Sources, List<LcElement> Elements);

internal static class DrawingLoader
{
    internal static (LcDocument Document, AuditedDrawing Audit) Read(string copy, ProbeReport report) => Read(copy, report, null);

    internal static (LcDocument Document, AuditedDrawing Audit) Read(string copy, ProbeReport report, CadEngineType? preferredEngine, IPreparedCadInput? prepared = null)
    {
        // The STA check runs before any report field changes.
        RuntimeBootstrap.RequireSta();
        report.Stage = "resolve_adapter";
        report.SourceFormat = DrawingInput.SourceFormatOf(copy);
        ICadDocumentAdapter adapter = CadAdapterRegistry.ResolveAdapter(copy, preferredEngine);
        report.AdapterName = adapter.Name;
        report.AdapterEngine = adapter.EngineType.ToString();
        // Source association is reported only for DWG input when the adapter supports it.
        report.SupportsSourceAssociation = report.SourceFormat == "dwg" && adapter.Capabilities.SupportsSourceAssociation;
        // Engines other than the two named ones get a handle kind chosen by the source format.
        report.SourceReferenceKind = adapter.EngineType switch
        {
            CadEngineType.NativeJson => "albedor_element_id",
            CadEngineType.CoreConsole => "extraction_handle",
            _ => report.SourceFormat == "dxf" ? "dxf_handle" : "dwg_handle"
        };
        // A drawing already read off the UI thread is only converted here.
        CadParseResult result = prepared?.BuildModel(report) ?? adapter.Parse(copy, report);
        return (result.Document, result.Audit);
    }

    internal static void SaveDiagnostics(string output, AuditedDrawing audit, ProbeReport report)
    {
        // Scene elements are counted per runtime type name.
        report.SceneElementCount = audit.Elements.Count;
        report.SceneElementTypes = audit.Elements.GroupBy(element => element.GetType().Name).ToDictionary(group => group.Key, group => group.Count());
        // The order is prefixed reader errors, then view warnings, then preview issues labelled
        // with handle and type, then a count mismatch note; Distinct keeps the first occurrence of
        // each duplicate.
        report.PreviewWarnings = report.ReaderErrors.Select(error => $"Reader: {error}")
            .Concat(report.ViewWarnings)
            .Concat(audit.Sources.SelectMany(source => source.PreviewIssues.Select(issue => $"{source.Handle} ({source.Type}): {issue}")))
            .Concat(audit.Elements.Count == report.ElementCount ? [] : [$"Reader/direct conversion counts differ: {report.ElementCount}/{audit.Elements.Count}"])
            .Distinct().ToArray();
        report.PreviewComplete = report.PreviewWarnings.Length == 0;
        // The &= means this can only clear the flag: every source needs a Fact and must have no
        // issues of either kind.
        report.FullMappingAvailable &= audit.Sources.All(source => source.Fact is not null && source.Issues.Count == 0 && source.PreviewIssues.Count == 0);
        ProbeIo.WriteDiagnostics(Path.Combine(output, "SourceEntities.json"), audit.Sources);
    }
}

internal static class DrawingBounds
{
    /// <summary>
    /// The bounds are stored as [minX, minY, maxX, maxY]. A throwing BoundingBox is recorded once
    /// as a preview issue, and null is returned instead.
    /// </summary>
    internal static Box2? Capture(LcElement element, SourceEntity source)
    {
        try
        {
            Box2? bounds = element.BoundingBox;
            source.ConvertedBounds = bounds is null ? null : [bounds.Min.X, bounds.Min.Y, bounds.Max.X, bounds.Max.Y];
            return bounds;
        }
        catch (Exception exception)
        {
            source.ConvertedBounds = null;
            string issue = "Converted bounds failed: " + exception.GetType().Name + ": " + exception.Message;
            if (!source.PreviewIssues.Contains(issue)) source.PreviewIssues.Add(issue);
            return null;
        }
    }
    internal static double[] Of(AuditedDrawing audit, ProbeReport report)
    {
        // Only sources that received a AlbeDor id take part. Every scene element must have a
        // matching source, or the lookup below throws.
        Dictionary<long, SourceEntity> sources = audit.Sources.Where(source => source.AlbeDorId != null).ToDictionary(source => source.AlbeDorId!.Value);
        // Capture runs for every element for its side effects, then OfType drops the null results
        // and only finite boxes are kept.
        Box2[] boxes = System.Linq.Enumerable.OfType<Box2>(audit.Elements.Select(element => Capture(element, sources[element.Id])))
            .Where(box => DiagnosticNumbers.BoundsState(new[] { box.Min.X, box.Min.Y, box.Max.X, box.Max.Y }, 2) == "finite").ToArray();
        // Each excluded source is warned about at most once, because the Contains check skips
        // warnings already in the list.
        foreach (SourceEntity source in sources.Values.Where(source => source.ConvertedBoundsState != "finite" && !source.ZeroAreaHatch))
        {
            string warning = "Automatic fit excludes " + source.Handle + ": " + source.ConvertedBoundsState;
            if (!report.ViewWarnings.Contains(warning)) report.ViewWarnings.Add(warning);
        }
        // Warnings raised by Fit go to the same deduplicated view warning list.
        return PreviewRange.Fit(boxes.Select(box => new[] { box.Min.X, box.Min.Y, box.Max.X, box.Max.Y }).ToArray(), warning =>
        {
            if (!report.ViewWarnings.Contains(warning)) report.ViewWarnings.Add(warning);
        }, 2600, 1900);
    }

}
