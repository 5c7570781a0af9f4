/*
 * Builds a read-only snapshot of each root element at construction: its bounds, text, block name
 * and attributes, plus every text reachable through nested containers and block attributes, with
 * its path, layers and displayability. Entries are keyed by element id and stamped with a fresh
 * Guid, so ids from an earlier index fail Require. Visibility is not stored; GetInfo and Search
 * derive it per call from the caller's visible-id set and layer map.
 */
namespace DwgPreview.AlbeDor;

using DwgPreview;
using global::AlbeDor.Core;
using global::AlbeDor.Core.Elements;
using global::AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Bounded, deterministic index of loaded AlbeDor core objects; never keeps live mutable objects.</summary>
internal sealed class PreviewModelIndex
{
    private readonly Guid identity;
    private readonly Dictionary<long, Entry> objects;
    internal PreviewModelIndex(IEnumerable<LcElement> roots)
    {
        identity = Guid.NewGuid(); objects = new Dictionary<long, Entry>();
        foreach (LcElement root in roots)
        {
            var warnings = new List<string>(); var texts = new List<TextEntry>(); var attributes = new List<PreviewAttributeInfo>(); var ancestors = new HashSet<long>();
            Visit(root, "0", Array.Empty<string>(), true, root.Id.ToString(), false, ref ancestors, ref warnings, ref texts, ref attributes);
            WorldRectangle? bounds = null; string? text = null, blockName = null;
            // Bounds are kept only when the check reports all four coordinates finite; otherwise,
            // or if reading them throws, a warning is recorded and the object has no location.
            try { var box = root.BoundingBox; if (box != null && DiagnosticNumbers.BoundsState(new double[] { box.Min.X, box.Min.Y, box.Max.X, box.Max.Y }, 2) == "finite") bounds = new WorldRectangle(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y); else warnings.Add("模型范围不可用，无法定位。"); } catch (Exception ex) { warnings.Add("模型范围不可用：" + ex.Message); }
            try { text = TextOf(root); blockName = (root as LcBlockRef)?.BlockName; } catch (Exception ex) { warnings.Add("模型正文或块名不可用：" + ex.Message); }
            // IsVisible is stored as false here; GetInfo sets it on every call.
            var info = new PreviewObjectInfo(new PreviewObjectId(identity, root.Id), root.GetType().Name, root.Layer, root.Color, root.LineType, root.LineWeight.ToString(), bounds, false, text, blockName, attributes.ToArray(), warnings.Distinct().ToArray());
            // Add throws on a repeated root id, so roots must have distinct ids.
            objects.Add(root.Id, new Entry(info, texts.ToArray()));
        }
    }
    internal PreviewObjectId Id(long id) { if (!objects.TryGetValue(id, out var entry)) throw new ArgumentException("未知模型对象：" + id.ToString()); return entry.Info.Id; }
    internal long Require(PreviewObjectId id) => id.SessionId == identity && objects.ContainsKey(id.ElementId) ? id.ElementId : throw new ArgumentException("对象标识不属于当前预览，请在重新加载后重新查询。", nameof(id));
    /// <summary>
    /// Arrays are copied so callers cannot alter the stored snapshot.
    /// </summary>
    internal PreviewObjectInfo GetInfo(PreviewObjectId id, IReadOnlySet<long> visible) { var info = objects[Require(id)].Info; return info with { IsVisible = visible.Contains(id.ElementId), Attributes = info.Attributes.ToArray(), Warnings = info.Warnings.ToArray() }; }
    internal PreviewSearchHit[] Search(string query, bool includeHidden, string? layer, IReadOnlyDictionary<string, bool> layers, IReadOnlySet<long> visible)
    {
        PreviewCompatibility.ThrowIfNull(query, nameof(query)); query = query.Trim(); if (query.Length == 0) return Array.Empty<PreviewSearchHit>();
        return objects.Values.SelectMany(entry => entry.Texts.Select(text => (Entry: entry, Text: text)))
            .Where(item => item.Text.Text.Contains(query, StringComparison.OrdinalIgnoreCase) && (layer == null || item.Text.Layer.Equals(layer, StringComparison.Ordinal)))
            .Select(item => new PreviewSearchHit(item.Entry.Info.Id, item.Text.Path, item.Text.Text, item.Text.Tag, item.Text.Layer, visible.Contains(item.Entry.Info.Id.ElementId) && item.Text.Displayable && item.Text.Layers.All(name => layers.TryGetValue(name, out var open) && open), item.Text.Layers.ToArray()))
            .Where(hit => includeHidden || hit.IsVisible).ToArray();
    }
    /// <summary>
    /// MText prefers its parsed fragments, writing stacked text as "top/bottom" and line breaks as
    /// newlines; with no fragments it falls back to Contents, then Mtext, turning each "\P" into a
    /// newline.
    /// </summary>
    private static string? TextOf(LcElement element) => element switch
    {
        LcText text => text.TextString,
        LcMText mtext => (mtext.MTextLines?.SelectMany(line => line.TextLists).ToArray() ?? Array.Empty<LcMTextFragment>()) is { Length: > 0 } fragments ? string.Concat(fragments.Select(fragment => fragment is LcStackedText stack ? stack.Top + "/" + stack.Bottom : fragment.LineBreak ? "\n" : fragment.Text)) : (mtext.Contents ?? mtext.Mtext)?.Replace("\\P", "\n", StringComparison.Ordinal),
        _ => null
    };
    private static void Visit(LcElement element, string parentLayer, string[] parentLayers, bool parentVisible, string path, bool inside, ref HashSet<long> ancestors, ref List<string> warnings, ref List<TextEntry> texts, ref List<PreviewAttributeInfo> attributes)
    {
        // Ancestors holds only the current path, so this rejects an element nested inside itself
        // or a path of 64 levels, yet a block reused by siblings is still visited because the
        // finally step pops each id.
        if (ancestors.Count >= 64 || !ancestors.Add(element.Id)) { warnings.Add("忽略递归或过深的块路径：" + path); return; }
        try {
            string layer = PreviewViewState.EffectiveLayer(element, parentLayer, inside); string[] layers = parentLayers.Append(layer).Distinct(StringComparer.Ordinal).ToArray(); bool visible = parentVisible && PreviewViewState.ObjectVisible(element);
            // Attribute references take the parent's layer, layers and visibility rather than
            // their own; non-constant attribute definitions contribute no text.
            if (element is LcAttributeRef attr) { string value = attr.TextString ?? ""; attributes.Add(new PreviewAttributeInfo(path, attr.Tag, value, attr.Invisible || !attr.Visible)); texts.Add(new TextEntry(path, value, attr.Tag, parentLayer, parentLayers, parentVisible)); }
            else if (element is not LcAttributeDefinition { Constant: false }) { string? text = TextOf(element); if (!string.IsNullOrEmpty(text)) texts.Add(new TextEntry(path, text, null, layer, layers, visible)); }
            // Children get inside set to true, so those on layer "0" take the enclosing layer; an
            // exception stops this element's remaining children and becomes a warning, while the
            // caller goes on with siblings.
            if (element is LcContainerRef container && container.Container != null)
                foreach (var child in container.Container.Elements) Visit(child, layer, layers, visible, path + "/" + child.Id.ToString(), true, ref ancestors, ref warnings, ref texts, ref attributes);
            if (element is LcBlockRef block)
                foreach (var child in block.AttributeCollection) Visit(child, layer, layers, visible, path + "/attribute:" + child.Id.ToString(), true, ref ancestors, ref warnings, ref texts, ref attributes);
        } catch (Exception exception) { warnings.Add("模型属性不可用（" + path + "）：" + exception.Message); } finally { ancestors.Remove(element.Id); }
    }
    private sealed record TextEntry(string Path, string Text, string? Tag, string Layer, string[] Layers, bool Displayable);
    private sealed record Entry(PreviewObjectInfo Info, TextEntry[] Texts);
}
