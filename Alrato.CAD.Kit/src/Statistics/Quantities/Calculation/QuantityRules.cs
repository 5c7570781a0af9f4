/*
 * Validates unit options, converts raw drawing measures into display units, and merges a batch of
 * quantity records into one summary. Summarize does most of the work. It checks that every record
 * matches the first one, then removes duplicate sources by key and rejects a key that appears with
 * a different snapshot. It then adds up either area loops or grouped items and converts the totals
 * once at the end. AreaTotals gives each loop a sign from its nesting depth, while GroupKey and
 * AreaEvidence build length-prefixed identity strings. DescribeGroups calls Summarize only to
 * reject an incompatible batch before it formats one line per group.
 */
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using System.Globalization;

namespace Alrato.CAD.Kit.Statistics.Quantities.Calculation;

public static class QuantityRules
{
    public static void Validate(QuantityOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (!Finite(options.PointTolerance) || options.PointTolerance <= 0) throw new ArgumentException("长度容差必须为有限正数。");
        if (options.LengthDigits < 0 || options.LengthDigits > 12 || options.AreaDigits < 0 || options.AreaDigits > 12) throw new ArgumentException("显示精度须在 0 至 12 之间。");
        // MetresPerUnit is nullable, and null means the unit has no defined size. Only a present
        // factor is tested for being finite and positive.
        foreach (var u in new[] { options.SourceUnit, options.TargetUnit })
            if (u is null || string.IsNullOrWhiteSpace(u.Name) || u.MetresPerUnit is { } m && (!Finite(m) || m <= 0)) throw new ArgumentException("单位名称和换算系数无效。");
        // Source and target must both have a factor or both lack one. Conversion is therefore
        // either a real ratio or an identity, never half-defined.
        if (options.SourceUnit.MetresPerUnit is null && options.TargetUnit.MetresPerUnit is not null) throw new ArgumentException("图纸单位未定义，请先明确来源单位再换算。");
        if (options.SourceUnit.MetresPerUnit is not null && options.TargetUnit.MetresPerUnit is null) throw new ArgumentException("来源单位已定义，请选择明确的显示单位。");
    }
    /// <summary>
    /// The factor is source metres per unit divided by target metres per unit, and an area is
    /// multiplied by it twice. Example: with source 0.001 and target 1, the factor is 0.001, so a
    /// raw area of 2,000,000 becomes 2. When the target has no factor, Validate has ensured the
    /// source has none either, so the factor is 1.
    /// </summary>
    public static double Convert(double raw, QuantityOptions options, bool area = false)
    {
        Validate(options);
        if (!Finite(raw)) throw new ArgumentException("计量值不是有限数。");
        double factor = options.TargetUnit.MetresPerUnit is { } target ? options.SourceUnit.MetresPerUnit!.Value / target : 1;
        double result = raw * factor * (area ? factor : 1);
        if (!Finite(result)) throw new ArgumentException("换算结果超出有限数范围。");
        return result;
    }
    /// <summary>
    /// Group is upper-cased, so groups that differ only in case share a key. Fields are sorted
    /// ordinally on every component, so field order does not change the key. The length prefix from
    /// Add keeps "ab","c" (2:ab;1:c;) apart from "a","bc" (1:a;2:bc;).
    /// </summary>
    public static string GroupKey(QuantityItem item)
    {
        var key = new System.Text.StringBuilder();
        Add(key, item.Group.ToUpperInvariant());
        foreach (var f in item.Fields.OrderBy(x => x.Name, StringComparer.Ordinal).ThenBy(x => x.Type, StringComparer.Ordinal).ThenBy(x => x.Units, StringComparer.Ordinal).ThenBy(x => x.Value, StringComparer.Ordinal).ThenBy(x => x.AllowedValues, StringComparer.Ordinal))
        {
            Add(key, f.Name); Add(key, f.Type); Add(key, f.Units); Add(key, f.Value); Add(key, f.AllowedValues);
        }
        return key.ToString();
    }
    /// <summary>
    /// Depth is the number of ancestors. Even depth adds area and odd depth subtracts it. Example:
    /// outer 100 (depth 0), hole 30 inside it (depth 1), island 10 inside the hole (depth 2) gives
    /// a net of 100 − 30 + 10 = 80. Boundary adds only top-level perimeters, while Perimeter adds
    /// the perimeter of every loop.
    /// </summary>
    public static (double Net, double Boundary, double Perimeter) AreaTotals(IReadOnlyList<AreaLoop> loops)
    {
        double net = 0, perimeter = 0, boundary = 0;
        for (int i = 0; i < loops.Count; i++)
        {
            var loop = loops[i];
            if (!Finite(loop.RawArea) || !Finite(loop.RawPerimeter) || loop.RawArea <= 0 || loop.RawPerimeter <= 0) throw new ArgumentException("环面积/周长必须为有限正数。");
            // The set starts with the loop itself, so a parent chain that returns to it or repeats
            // any index throws instead of looping forever.
            var seen = new HashSet<int> { i };
            int parent = loop.ParentIndex;
            int depth = 0;
            while (parent != -1)
            {
                if (parent < 0 || parent >= loops.Count || !seen.Add(parent)) throw new ArgumentException("环包含关系无效或存在循环。");
                // Every ancestor is compared with the loop being walked, not only its direct
                // parent, and each must be strictly larger.
                if (loops[parent].RawArea <= loop.RawArea) throw new ArgumentException("父环必须严格包含子环。");
                depth++;
                parent = loops[parent].ParentIndex;
            }
            net += depth % 2 == 0 ? loop.RawArea : -loop.RawArea;
            if (loop.ParentIndex == -1) boundary += loop.RawPerimeter;
            perimeter += loop.RawPerimeter;
        }
        // This check also rejects an empty list and a result where the holes cancel out the outer
        // area.
        if (loops.Count == 0 || !Finite(net) || net <= 0 || !Finite(perimeter)) throw new ArgumentException("无法得到可靠的正净面积。");
        return (net, boundary, perimeter);
    }
    /// <summary>
    /// Calls AreaTotals first so that an invalid hierarchy throws. It then writes loops in
    /// SourceKey order with round-trip invariant numbers, and replaces each parent index with that
    /// parent's key. The same loops listed in a different order therefore produce the same string.
    /// </summary>
    internal static string AreaEvidence(IReadOnlyList<AreaLoop> loops)
    {
        if (loops.Count == 0) return "";
        AreaTotals(loops);
        var evidence = new System.Text.StringBuilder();
        foreach (var loop in loops.OrderBy(x => x.SourceKey, StringComparer.Ordinal))
        {
            Add(evidence, loop.SourceKey);
            Add(evidence, loop.RawArea.ToString("R", CultureInfo.InvariantCulture));
            Add(evidence, loop.RawPerimeter.ToString("R", CultureInfo.InvariantCulture));
            Add(evidence, loop.ParentIndex < 0 ? "" : loops[loop.ParentIndex].SourceKey);
        }
        return evidence.ToString();
    }
    public static QuantitySummary Summarize(IReadOnlyList<QuantityRecord> records)
    {
        if (records.Count == 0) throw new ArgumentException("请勾选统计记录。");
        var first = records[0];
        // Unit compatibility compares conversion factors and tolerance, not unit names. The
        // nesting, attribute-tag and dynamic-property settings are compared only for block counts.
        // Tags are compared case-insensitively and properties case-sensitively, and order is
        // ignored for both.
        foreach (var item in records)
            if (!item.IsUsable || item.DrawingKey != first.DrawingKey || item.Request.Kind != first.Request.Kind || !Compatible(item.Request.Options, first.Request.Options) || item.Request.AreaMode != first.Request.AreaMode ||
                (first.Request.Kind is QuantityKind.Blocks && (item.Request.IncludeNested != first.Request.IncludeNested || !item.Request.AttributeTags.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).SequenceEqual(first.Request.AttributeTags.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase) || !item.Request.DynamicProperties.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(first.Request.DynamicProperties.OrderBy(x => x, StringComparer.Ordinal), StringComparer.Ordinal))))
                throw new ArgumentException("只能合计同图纸、同类型且单位/面积口径/分组/嵌套选项相同的有效记录。");
        // Maps a source key, or a record's Evidence string in net-region mode, to its snapshot. A
        // source shared by several records is then added once and counted in duplicates.
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        var by = new SortedDictionary<string, double>(StringComparer.Ordinal);
        var diagnostics = records.SelectMany(x => x.Diagnostics).ToList();
        int duplicates = 0; double net = 0, perimeter = 0, boundary = 0;
        foreach (var record in records)
        {
            if (first.Request.Kind == QuantityKind.Area)
            {
                // Each loop is treated as a separate top-level object, identified by SourceKey
                // with "area:perimeter" as its snapshot. Boundary stays 0 in this mode.
                if (first.Request.AreaMode == AreaMeasureMode.ObjectSum)
                {
                    if (record.Loops.Count == 0) throw new ArgumentException("对象面积累加没有有效来源。");
                    foreach (var loop in record.Loops)
                    {
                        if (loop.ParentIndex != -1 || !Finite(loop.RawArea) || loop.RawArea <= 0 || !Finite(loop.RawPerimeter) || loop.RawPerimeter <= 0) throw new ArgumentException("对象面积/周长必须为有限正数，且不使用洞层级。");
                        var candidate = loop.RawArea.ToString("R", CultureInfo.InvariantCulture) + ":" + loop.RawPerimeter.ToString("R", CultureInfo.InvariantCulture);
                        if (seen.TryGetValue(loop.SourceKey, out var previous)) { if (candidate != previous) throw new ArgumentException("同一面积对象存在不同快照，请重新统计：" + loop.SourceKey); duplicates++; }
                        else { seen.Add(loop.SourceKey, candidate); net += loop.RawArea; perimeter += loop.RawPerimeter; }
                    }
                    continue;
                }
                // Net-region records are deduplicated as a whole by their Evidence string. A
                // record whose evidence has already been seen adds nothing.
                if (seen.TryGetValue(record.Evidence, out _)) duplicates++;
                else
                {
                    seen.Add(record.Evidence, record.Evidence);
                    var total = AreaTotals(record.Loops);
                    net += total.Net; boundary += total.Boundary; perimeter += total.Perimeter;
                }
                continue;
            }
            foreach (var item in record.Items)
            {
                var key = GroupKey(item);
                // A value of zero is accepted and only a negative one is rejected. The snapshot
                // string joins the group key and the round-trip value, so the same source must
                // match in both.
                if (!Finite(item.RawValue) || item.RawValue < 0) throw new ArgumentException("原始计量值无效。");
                var itemEvidence = key + ":" + item.RawValue.ToString("R", CultureInfo.InvariantCulture);
                if (seen.TryGetValue(item.SourceKey, out var previous))
                {
                    if (previous != itemEvidence) throw new ArgumentException("同一来源存在不同快照，请重新统计：" + item.SourceKey);
                    duplicates++;
                }
                else { seen.Add(item.SourceKey, itemEvidence); net += item.RawValue; by[key] = (by.TryGetValue(key, out var old) ? old : 0) + item.RawValue; }
            }
        }
        // Block counts are never converted. For areas, only the net total uses the squared factor,
        // while boundary, perimeter and group totals use the linear one.
        if (first.Request.Kind != QuantityKind.Blocks)
        {
            net = Convert(net, first.Request.Options, first.Request.Kind == QuantityKind.Area);
            boundary = Convert(boundary, first.Request.Options);
            perimeter = Convert(perimeter, first.Request.Options);
            // The keys are copied first because the loop assigns into the dictionary it is reading
            // from.
            foreach (var key in by.Keys.ToArray()) by[key] = Convert(by[key], first.Request.Options);
        }
        if (!Finite(net) || !Finite(perimeter)) throw new ArgumentException("累计值超出有限数范围。");
        // Diagnostics come from every record, including ones whose sources were all duplicates.
        return new(first.Request.Kind, first.Request.Options.TargetUnit, net, boundary, perimeter, duplicates, by, diagnostics.AsReadOnly()) { AreaMode = first.Request.AreaMode };
    }
    public static string AreaModeName(AreaMeasureMode mode) => mode switch
    {
        AreaMeasureMode.NetRegion => "净面积",
        AreaMeasureMode.ObjectSum => "对象面积合计",
        _ => throw new ArgumentException("未知面积口径。", nameof(mode))
    };
    public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Items are deduplicated by SourceKey, keeping the first, then grouped by GroupKey and summed.
    /// Each line shows the first item's Group in its original case, its fields, and the converted
    /// value with the target unit name, or "个" for blocks.
    /// </summary>
    public static string DescribeGroups(IReadOnlyList<QuantityRecord> records)
    {
        if (records.Count == 0) return "";
        Summarize(records); // Validates that the records are compatible before display.
        var first = records[0];
        return string.Join("\n", records.SelectMany(x => x.Items).GroupBy(x => x.SourceKey, StringComparer.Ordinal).Select(x => x.First()).GroupBy(GroupKey).Select(g =>
        {
            var item = g.First();
            double value = g.Sum(x => x.RawValue);
            double converted = first.Request.Kind == QuantityKind.Blocks ? value : Convert(value, first.Request.Options);
            var fields = item.Fields.Count == 0 ? "" : " [" + string.Join(", ", item.Fields.Select(x => x.Name + "=" + x.Value + " (" + x.Type + "/" + x.Units + ")")) + "]";
            return item.Group + fields + "：" + converted.ToString("R", CultureInfo.InvariantCulture) + (first.Request.Kind == QuantityKind.Blocks ? " 个" : " " + first.Request.Options.TargetUnit.Name);
        }));
    }
    /// <summary>
    /// Unit names are ignored, so options with equal factors but different names merge, and the
    /// summary uses the first record's target unit.
    /// </summary>
    static bool Compatible(QuantityOptions a, QuantityOptions b)
        => a.SourceUnit.MetresPerUnit == b.SourceUnit.MetresPerUnit && a.TargetUnit.MetresPerUnit == b.TargetUnit.MetresPerUnit && a.PointTolerance == b.PointTolerance;
    /// <summary>
    /// Writes "length:value;" so that values containing ':' or ';' cannot run into each other.
    /// </summary>
    static void Add(System.Text.StringBuilder text, string value)
        => text.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value).Append(';');
}
