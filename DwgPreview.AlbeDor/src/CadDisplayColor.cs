using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AlbeDor.Core;

namespace DwgPreview.AlbeDor;

readonly record struct CadDisplayColor(uint Argb, CadColorKind Kind = CadColorKind.Unknown);

/// <summary>CHP 显式显示色内部提示，不写出为 AlbeDor 实体 Color/Material。</summary>
static class CadColorHints
{
    sealed record Hint(CadColorKind Kind);

    /// <summary>
    /// Weak tables keep hints outside the entities and let them die with their element or document,
    /// so hints never reach AlbeDor Color or Material.
    /// </summary>
    static readonly ConditionalWeakTable<LcElement, Hint> elements = new();
    static readonly ConditionalWeakTable<LcDocument, Dictionary<string, CadColorKind>> layers = new();

    /// <summary>
    /// Remove before Add because ConditionalWeakTable.Add throws on an existing key; this makes Set
    /// overwrite the previous hint.
    /// </summary>
    internal static void Set(LcElement element, CadColorKind kind)
    {
        elements.Remove(element);
        elements.Add(element, new(kind));
    }

    internal static CadColorKind Kind(LcElement element) => elements.TryGetValue(element, out var hint) ? hint.Kind : CadColorKind.Unknown;

    internal static bool Has(LcElement element) => elements.TryGetValue(element, out _);

    internal static void SetLayer(LcDocument document, string name, CadColorKind kind)
    {
        // Layer names match case-insensitively, so "Wall" and "WALL" share one hint and the later
        // call wins.
        var values = layers.GetValue(document, _ => new Dictionary<string, CadColorKind>(StringComparer.OrdinalIgnoreCase));
        values[name] = kind;
    }

    internal static CadColorKind LayerKind(LcDocument document, string name) =>
        layers.TryGetValue(document, out var values) && values.TryGetValue(name, out var kind)
            ? kind
            : CadColorKind.Unknown;
}
