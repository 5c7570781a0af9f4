/*
 * Imports line-type definitions into the document and assigns elements a resolved line type and
 * scale, falling back to Continuous when a type failed to import or is missing. Import should run
 * first so its failures are recorded for Resolve. ApplyTree walks an element and referenced block
 * contents, applying each element once and replaying its cached warnings on repeat visits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;

namespace DwgPreview.AlbeDor;

sealed class CadLineTypes
{
    private readonly LcDocument document;
    private readonly double globalScale;
    private readonly Dictionary<string, string> failures;
    /// <summary>
    /// Reference-keyed so elements shared through blocks are processed once; later visits reuse the
    /// stored warnings.
    /// </summary>
    private readonly Dictionary<LcElement, string[]> applied;

    public CadLineTypes(LcDocument document, double globalScale)
    {
        this.document = document;
        this.globalScale = globalScale;
        failures = new(StringComparer.OrdinalIgnoreCase);
        applied = new(ReferenceEqualityComparer.Instance);
    }

    internal void Import(string name, string description, double[] commands, bool complex)
    {
        if (name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Continuous", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            if (complex) throw new NotSupportedException("文字/形状线型尚未实现");
            // The period is the sum of absolute entries: [0.5, -0.25, 0] gives 0.75 (a negative
            // entry is a gap, zero is a dot).
            var length = commands.Sum(Math.Abs);
            // An empty array passes with period 0; a non-empty one needs a positive period and at
            // least one non-negative entry.
            if (commands.Any(value => !PreviewCompatibility.IsFinite(value)) || !PreviewCompatibility.IsFinite(length) ||
                (commands.Length > 0 && (length <= 0 || !commands.Any(value => value >= 0))))
                throw new System.IO.InvalidDataException("线型必须有有限的周期及可见段/点");
            var definition = new LcLineTypeCommonDefinition(name, description, length, commands)
            {
                Length = length,
            };
            var existing = document.LineTypes[name];
            if (existing is null) document.LineTypes.AddLineType(new LcLineType(definition));
            else existing.SetLcLineTypeDefinition(definition);
        }
        catch (Exception ex)
        {
            // Resolve later reports this warning and returns Continuous for the name.
            failures[name] = "线型 " + name + " 回退 Continuous：" + ex.Message;
        }
    }

    internal string Resolve(string? name, List<string> issues)
    {
        if (string.IsNullOrEmpty(name)) return "Continuous";
        if (failures.TryGetValue(name, out var warning)) { issues.Add(warning); return "Continuous"; }
        var type = document.LineTypes[name];
        if (type is not null) return type.Name;
        issues.Add("线型缺少定义，回退 Continuous：" + name);
        return "Continuous";
    }

    internal void Apply(LcElement element, string? requested, string? layerType, double entityScale, List<string> issues)
    {
        element.LineType = Resolve(requested, issues);
        // For ByLayer, the layer's line type is resolved too; if that adds a warning and yields
        // Continuous, the element is forced to Continuous.
        if (string.Equals(requested, "ByLayer", StringComparison.OrdinalIgnoreCase))
        {
            int before = issues.Count;
            if (Resolve(layerType, issues) == "Continuous" && issues.Count > before)
                element.LineType = "Continuous";
        }
        // Global 2 and entity 0.5 give 1; any non-finite or non-positive factor or product falls
        // back to 1.
        double scale = globalScale * entityScale;
        if (!PreviewCompatibility.IsFinite(globalScale) || globalScale <= 0d || !PreviewCompatibility.IsFinite(entityScale) ||
            entityScale <= 0d || !PreviewCompatibility.IsFinite(scale) || scale <= 0d)
        {
            issues.Add("线型比例无效，回退 1");
            scale = 1d;
        }
        element.LineTypeScale = scale;
    }
    internal void ApplyTree(LcElement root, List<string> issues)
    {
        void Visit(LcElement element, HashSet<long> path)
        {
            if (!applied.TryGetValue(element, out var localIssues))
            {
                var localList = new List<string>();
                Apply(element, element.LineType, document.Layers.FirstOrDefault(layer => layer.Name.Equals(element.Layer, StringComparison.OrdinalIgnoreCase))?.LineTypeName,
                    element.LineTypeScale, localList);
                applied.Add(element, localIssues = localList.ToArray());
            }
            issues.AddRange(localIssues);
            if (element is not LcBlockRef reference) return;
            // path holds the block ids on the current chain, so a cycle or depth 64 throws;
            // finally pops the id so sibling references to one block still pass.
            if (path.Count >= 64 || !path.Add(reference.Block.Id))
                throw new System.IO.InvalidDataException("Recursive/excessively deep block line-type resources.");
            try { foreach (var child in reference.Block.Elements) Visit(child, path); }
            finally { path.Remove(reference.Block.Id); }
        }
        Visit(root, new());
    }
}
