/*
 * Keeps the document's layers as loaded, a replaceable map of current layer visibility and the
 * selected object ids, plus static rules for an element's effective layer and its own visibility.
 */
namespace DwgPreview.AlbeDor;

using DwgPreview;
using global::AlbeDor.Core;
using global::AlbeDor.Core.Elements;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Layer visibility and selection state for a loaded document.</summary>
internal sealed class PreviewViewState
{
    private readonly PreviewLayerInfo[] initial;
    internal Dictionary<string, bool> Layers { get; set; }
    internal long[] SelectedObjects { get; set; } = Array.Empty<long>();
    /// <summary>
    /// Duplicate layer names keep the first; a layer starts visible only when it is neither off nor
    /// frozen.
    /// </summary>
    internal PreviewViewState(LcDocument document)
    { initial = document.Layers.DistinctBy(layer => layer.Name, StringComparer.Ordinal).Select(layer => new PreviewLayerInfo(layer.Name, layer.Color, !layer.IsOff && !layer.IsFrozen, layer.IsOff, layer.IsFrozen)).ToArray(); Layers = InitialLayers(); }
    internal Dictionary<string, bool> InitialLayers() => initial.ToDictionary(layer => layer.Name, layer => layer.IsVisible, StringComparer.Ordinal);
    /// <summary>
    /// Relies on Layers holding every initial name, or the lookup throws.
    /// </summary>
    internal PreviewLayerInfo[] GetLayers() => initial.Select(layer => layer with { IsVisible = Layers[layer.Name] }).ToArray();
    internal Dictionary<string, bool> Change(IEnumerable<string> names, bool visible, bool isolate = false)
    {
        // Every name is checked before anything changes, so one unknown or empty name leaves the
        // map untouched.
        PreviewCompatibility.ThrowIfNull(names, nameof(names)); var unique = names.Distinct(StringComparer.Ordinal).ToArray(); foreach (var name in unique) if (string.IsNullOrEmpty(name) || !Layers.ContainsKey(name)) throw new ArgumentException("未知图层：" + name, nameof(names));
        // Returns a new map without assigning Layers; isolate first hides every layer, then the
        // named ones take the given value.
        var next = new Dictionary<string, bool>(Layers, StringComparer.Ordinal); if (isolate) foreach (var name in next.Keys.ToArray()) next[name] = false; foreach (var name in unique) next[name] = visible; return next;
    }
    internal static string EffectiveLayer(LcElement element, string parentLayer, bool inside) => inside && element.Layer == "0" ? parentLayer : element.Layer;
    internal static bool ObjectVisible(LcElement element) => element.Visible && element is not LcAttributeRef { Invisible: true } and not LcAttributeDefinition { Invisible: true };
    internal static bool IsVisible(LcElement element, string parentLayer, bool inside, IReadOnlyDictionary<string, bool> layers) => ObjectVisible(element) && layers.TryGetValue(EffectiveLayer(element, parentLayer, inside), out var open) && open;
}
