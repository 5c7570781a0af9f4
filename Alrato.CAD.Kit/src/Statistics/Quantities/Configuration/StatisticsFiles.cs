/*
 * Reads and writes statistics preferences as JSON, and exports quantity records as JSON or CSV
 * reports. Load and Save both run Validate, so an object that breaks the field rules is never
 * returned or written. Every write goes through AtomicWrite, which fills a uniquely named
 * temporary file beside the target and then swaps it into place. For JSON, Export flattens each
 * record into private data contract types. For CSV, it writes one quoted row per record, with
 * totals from QuantityRules.Summarize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Globalization;
using System.Text;
using System.Linq;
using Alrato.CAD.Kit.Statistics.Quantities.Calculation;
using Alrato.CAD.Kit.Statistics.Quantities.Models;

namespace Alrato.CAD.Kit.Statistics.Quantities.Configuration;

internal static class StatisticsFiles
{
    /// <summary>
    /// A missing file or missing directory yields defaults. Any other open error, malformed JSON, a
    /// null result or an invalid field throws.
    /// </summary>
    internal static StatisticsPreferences Load(string path)
    {
        Stream stream;
        try { stream = File.OpenRead(path); }
        catch (FileNotFoundException) { return new StatisticsPreferences(); }
        catch (DirectoryNotFoundException) { return new StatisticsPreferences(); }
        // The stream is closed even when ReadObject or Validate throws.
        using (stream)
        {
            StatisticsPreferences value = new DataContractJsonSerializer(typeof(StatisticsPreferences))
                .ReadObject(stream) as StatisticsPreferences
                ?? throw new InvalidDataException("统计设置内容为空。");
            // Only a stored area template exactly equal to this literal is replaced with the
            // current default. Any other custom text is kept as written.
            if (value.AreaTemplate == "净面积：{Area} {AreaUnit}\\n总边界长：{BoundaryLength} {LengthUnit}")
                value.AreaTemplate = QuantityTemplate.Default(QuantityKind.Area);
            Validate(value);
            return value;
        }
    }

    internal static void Save(string path, StatisticsPreferences value)
    {
        // Validation runs first, so an invalid object throws before any directory or file is
        // created.
        Validate(value);
        AtomicWrite(path, stream =>
            new DataContractJsonSerializer(typeof(StatisticsPreferences)).WriteObject(stream, value));
    }

    private static void Validate(StatisticsPreferences value)
    {
        // Height must be finite and above zero. Both digit counts must lie in 0..12 inclusive, so
        // 13 or -1 fails. The three templates must not be null, empty or whitespace. Layer and
        // TextStyle only need to be non-null, so the empty defaults pass.
        if (!QuantityRules.Finite(value.Height) ||
            value.Height <= 0 ||
            value.LengthDigits < 0 || value.LengthDigits > 12 ||
            value.AreaDigits < 0 || value.AreaDigits > 12 ||
            string.IsNullOrWhiteSpace(value.LengthTemplate) ||
            string.IsNullOrWhiteSpace(value.AreaTemplate) ||
            string.IsNullOrWhiteSpace(value.BlockTemplate) ||
            value.Layer is null || value.TextStyle is null)
            throw new InvalidDataException("统计设置字段无效。");
    }

    internal static void AtomicWrite(string path, Action<Stream> writer)
    {
        // The full path ensures GetDirectoryName finds a parent folder. CreateDirectory adds any
        // missing folders and does nothing if they already exist.
        string target = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A GUID suffix in the target's own directory lets concurrent writers avoid collisions and
        // keeps the final rename within one folder.
        var destination = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than overwrite an existing name, and FileShare.None locks the
            // file out while it is written. If writer throws, the target is left unchanged.
            using (var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                writer(stream);
                stream.Flush();
            }
            // Replace is used when the target exists and Move when it does not. The null backup
            // name means no backup copy is kept.
            if (File.Exists(target)) File.Replace(destination, target, null); else File.Move(destination, target);
        }
        finally
        {
            // After a successful Replace or Move the temporary name is gone, so cleanup only acts
            // after a failure. IO or permission errors here are logged and swallowed so they don't
            // hide the original exception.
            if (File.Exists(destination)) try { File.Delete(destination); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Statistics.Files] 临时文件清理失败：" + error); }
        }
    }

    internal static void Export(
        string path,
        IReadOnlyList<QuantityRecord> records,
        bool json,
        ISet<string> stale)
    {
        // An empty selection throws before any file is touched.
        if (records.Count == 0) throw new ArgumentException("请勾选要导出的记录。");
        if (json)
        {
            var dto = new Report
            {
                Version = 2,
                ExportedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Records = records.Select(record => new ReportRecord
                {
                    Id = record.Id,
                    TimeUtc = record.CreatedUtc.ToString("O", CultureInfo.InvariantCulture),
                    Status = stale.Contains(record.Id) ? "Stale" : record.IsUsable ? "Snapshot" : "Rejected",
                    DrawingKey = record.DrawingKey,
                    Evidence = record.Evidence,
                    Kind = record.Request.Kind.ToString(),
                    Input = record.Request.Input,
                    Space = record.Request.SpaceHandle,
                    Handles = record.Request.Handles.ToArray(),
                    AreaMode = record.Request.Kind == QuantityKind.Area
                        ? record.Request.AreaMode.ToString() : "",
                    Points = record.Request.Points.Select(x => new[] { x.X, x.Y, x.Z }).ToArray(),
                    SourceUnit = record.Request.Options.SourceUnit.Name,
                    TargetUnit = record.Request.Options.TargetUnit.Name,
                    MetresPerSource = record.Request.Options.SourceUnit.MetresPerUnit,
                    MetresPerTarget = record.Request.Options.TargetUnit.MetresPerUnit,
                    Tolerance = record.Request.Options.PointTolerance,
                    LengthDigits = record.Request.Options.LengthDigits,
                    AreaDigits = record.Request.Options.AreaDigits,
                    IncludeNested = record.Request.IncludeNested,
                    Reference = record.Request.ReferenceHandle,
                    Tags = record.Request.AttributeTags.ToArray(),
                    Properties = record.Request.DynamicProperties.ToArray(),
                    Diagnostics = record.Diagnostics.ToArray(),
                    Items = record.Items.Select(x => new ReportItem
                    {
                        Source = x.SourceKey,
                        Group = x.Group,
                        RawValue = x.RawValue,
                        Fields = x.Fields.Select(f => new[]
                            { f.Name, f.Type, f.Units, f.Value, f.AllowedValues }).ToArray()
                    }).ToArray(),
                    Loops = record.Loops.Select(x => new ReportLoop
                    {
                        Source = x.SourceKey,
                        Area = x.RawArea,
                        Perimeter = x.RawPerimeter,
                        Parent = x.ParentIndex
                    }).ToArray()
                }).ToArray()
            };
            AtomicWrite(path, stream =>
            {
                // With ownsStream false, disposing the writer leaves the file stream for
                // AtomicWrite to flush and close. The explicit Flush pushes buffered JSON into the
                // file first.
                using var writer = JsonReaderWriterFactory.CreateJsonWriter(
                    stream, Encoding.UTF8, ownsStream: false, indent: true, indentChars: "  ");
                new DataContractJsonSerializer(typeof(Report)).WriteObject(writer, dto);
                writer.Flush();
            });
        }
        else AtomicWrite(path, stream =>
        {
            // UTF8Encoding(true) writes a byte order mark. The final true leaves AtomicWrite's
            // stream open when the writer is disposed.
            using var writer = new StreamWriter(stream, new UTF8Encoding(true), 1024, true);
            writer.WriteLine("RecordId,TimeUtc,Kind,Input,Status,SourceCount,Value,Unit," +
                "OuterPerimeter,BoundaryLength,Groups,Diagnostics,AreaMode");
            foreach (QuantityRecord record in records)
            {
                // Each usable record is summarised on its own. For unusable records, Value,
                // perimeter, boundary length and groups stay empty.
                QuantitySummary? summary = record.IsUsable
                    ? QuantityRules.Summarize([record]) : null;
                string[] cells =
                [
                    record.Id, record.CreatedUtc.ToString("O", CultureInfo.InvariantCulture),
                    record.Request.Kind.ToString(), record.Request.Input,
                    stale.Contains(record.Id) ? "Stale" : record.IsUsable ? "Snapshot"
                        : "Rejected",
                    (record.Request.Kind == QuantityKind.Area
                        ? record.Loops.Count : record.Items.Count).ToString(
                            CultureInfo.InvariantCulture),
                    summary?.Value.ToString("R", CultureInfo.InvariantCulture) ?? "",
                    record.Request.Options.TargetUnit.Name,
                    summary?.AreaMode == AreaMeasureMode.ObjectSum
                        ? "" : summary?.OuterPerimeter.ToString(
                            "R", CultureInfo.InvariantCulture) ?? "",
                    summary?.BoundaryLength.ToString(
                        "R", CultureInfo.InvariantCulture) ?? "",
                    record.IsUsable ? QuantityRules.DescribeGroups([record]) : "",
                    string.Join(" | ", record.Diagnostics),
                    record.Request.Kind == QuantityKind.Area
                        ? record.Request.AreaMode.ToString() : ""
                ];
                // Every cell is quoted and inner quotes are doubled, so a"b becomes "a""b".
                // Embedded commas therefore stay inside their cell.
                writer.WriteLine(string.Join(",", cells.Select(x => "\"" + x.Replace("\"", "\"\"") + "\"")));
            }
            writer.Flush();
        });
    }

    [DataContract]
    private sealed class Report
    {
        [DataMember] public int Version;
        [DataMember] public string ExportedUtc = "";
        [DataMember] public ReportRecord[] Records = Array.Empty<ReportRecord>();
    }
    [DataContract]
    private sealed class ReportRecord
    {
        [DataMember] public string Id = "", TimeUtc = "", Status = "", DrawingKey = "",
            Evidence = "", Kind = "", Input = "", Space = "", SourceUnit = "",
            TargetUnit = "", Reference = "", AreaMode = "";
        [DataMember] public string[] Handles = Array.Empty<string>(), Tags = Array.Empty<string>(),
            Properties = Array.Empty<string>(), Diagnostics = Array.Empty<string>();
        [DataMember] public ReportItem[] Items = Array.Empty<ReportItem>();
        [DataMember] public ReportLoop[] Loops = Array.Empty<ReportLoop>();
        [DataMember] public double[][] Points = Array.Empty<double[]>();
        [DataMember] public double? MetresPerSource, MetresPerTarget;
        [DataMember] public double Tolerance;
        [DataMember] public int LengthDigits, AreaDigits;
        [DataMember] public bool IncludeNested;
    }
    [DataContract]
    private sealed class ReportItem
    {
        [DataMember] public string Source = "", Group = "";
        [DataMember] public double RawValue;
        [DataMember] public string[][] Fields = Array.Empty<string[]>();
    }
    [DataContract]
    private sealed class ReportLoop
    {
        [DataMember] public string Source = "";
        [DataMember] public double Area, Perimeter;
        [DataMember] public int Parent;
    }
}
