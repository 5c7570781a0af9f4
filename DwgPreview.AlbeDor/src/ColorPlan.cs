/*
 * Resolves the colour and linetype an element is drawn with when it may sit inside a block INSERT,
 * and carries the inherited values down as immutable context records. Inside a block, layer "0"
 * takes the parent's layer values and ByBlock takes the parent's element values. Outside a block,
 * ByBlock falls back to the defaults. BlockColorContext.Draw applies the resolved colour by
 * temporarily rewriting the element's Color around a draw callback. BlockRenderKey pairs a
 * definition id with the full context, so cached block geometry stays separate for each
 * inheritance context.
 */
using System;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Text;

namespace DwgPreview.AlbeDor;

/// <summary>明确区分 LAYER 插入色定义与实体色类型，避免 BYBLOCK 被误当成实体印刷值。</summary>
internal readonly record struct BlockColorContext(CadDisplayColor Layer, CadDisplayColor Element)
{
    internal BlockColorContext(uint layerColor, uint elementColor)
        : this(new CadDisplayColor(layerColor, CadColorKind.Unknown),
               new CadDisplayColor(elementColor, CadColorKind.Unknown)) { }

    /// <summary>
    /// Both colours are ByBackground, so Draw replaces their RGB with the foreground computed from
    /// the preview background.
    /// </summary>
    internal static BlockColorContext Default
        => new(new CadDisplayColor(0xffffffff, CadColorKind.ByBackground), new CadDisplayColor(0xffffffff, CadColorKind.ByBackground));

    internal static BlockColorContext Resolve(LcElement element, BlockColorContext parent, bool inside)
    {
        // A layer name not found in the layer table gives opaque black (0xff000000) instead of
        // failing.
        var layer = (inside && element.Layer == "0") ? parent.Layer
            : new CadDisplayColor(element.Document.Layers.FirstOrDefault(item =>
                item.Name.Equals(element.Layer, StringComparison.OrdinalIgnoreCase))?.Color
                    ?? 0xff000000u,
                CadColorHints.LayerKind(element.Document, element.Layer));
        // ByLayer and ByBlock are matched case-insensitively. Any other value is read as an
        // explicit colour, with its kind taken from the element hints.
        var color = string.Equals(element.Color, "ByLayer", StringComparison.OrdinalIgnoreCase) ? layer
            : string.Equals(element.Color, "ByBlock", StringComparison.OrdinalIgnoreCase)
            ? (inside ? parent.Element : Default.Element)
            : new CadDisplayColor(element.GetColorValue(), CadColorHints.Kind(element));
        return new(layer, color);
    }

    internal void Draw(LcElement element, bool inside, Action draw, PreviewOptions? options = null)
    {
        // Elements that inherit their colour from the context must have Color rewritten, even when
        // the resolved value equals the stored one.
        var ambient = inside && (string.Equals(element.Color, "ByBlock", StringComparison.OrdinalIgnoreCase)
            || (element.Layer == "0" && string.Equals(element.Color, "ByLayer", StringComparison.OrdinalIgnoreCase)));
        var transient = Element.Argb;
        // Alpha is kept and only the RGB part is replaced.
        if (options is not null && Element.Kind == CadColorKind.ByBackground)
            transient = (transient & 0xff000000u) | PreviewColorRules.Foreground(PreviewOptions.ColorValue(options.Background));
        if (!ambient && transient == Element.Argb) { draw(); return; }
        var oldColor = element.Color;
        try
        {
            // The colour is written as a decimal ARGB string; the finally block restores the
            // original string even if draw throws.
            Set(transient.ToString(System.Globalization.CultureInfo.InvariantCulture));
            draw();
        }
        finally { Set(oldColor); }

        void Set(string color)
        {
            var layer = element.GetLayerValue();
            var locked = layer?.IsLocked == true;
            // A locked layer is unlocked only for the assignment and is relocked afterwards, even
            // if the assignment throws.
            if (locked) layer!.IsLocked = false;
            try { element.Color = color; }
            finally { if (locked) layer!.IsLocked = true; }
        }
    }
}

/// <summary>同时传播颜色和线型，禁止只继承局部颜色。</summary>
internal readonly record struct BlockLineTypeContext(
    string LayerType,
    string ElementType,
    string? LayerIssue = null)
{
    internal BlockColorContext Colors { get; init; } = BlockColorContext.Default;

    /// <summary>Bookkeeping for layer 0/ByBlock inheritance.</summary>
    internal string LayerName { get; init; } = "0";

    internal static BlockLineTypeContext Default => new("Continuous", "Continuous");

    internal static BlockLineTypeContext Resolve(
        LcElement element,
        BlockLineTypeContext parent,
        bool inside,
        System.Collections.Generic.List<string>? issues = null)
    {
        string layerType, elementType;
        string? layerIssue;
        // Inside a block, layer 0 takes the parent's layer linetype and its pending issue
        // unchanged.
        if (inside && element.Layer == "0")
        {
            layerType = parent.LayerType;
            layerIssue = parent.LayerIssue;
        }
        else
        {
            var dxfLayer = element.Document.Layers.FirstOrDefault(layer =>
                layer.Name.Equals(element.Layer, StringComparison.OrdinalIgnoreCase));
            (layerType, layerIssue) = ResolveExisting(dxfLayer?.LineTypeName);
        }

        // ByBlock inherits from the INSERT context; ByLayer was already resolved by the DXF layer table.
        var typeName = element.LineType;
        if (typeName.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
            elementType = inside ? parent.ElementType : "Continuous";
        else if (typeName.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
        {
            elementType = layerType;
            // A layer fallback issue is reported only when an element actually draws ByLayer.
            if (layerIssue is not null) issues?.Add(layerIssue);
        }
        else
        {
            (elementType, var issue) = ResolveExisting(typeName);
            if (issue is not null) issues?.Add(issue);
        }
        // Colours and the effective layer name are resolved in the same pass, so the record
        // carries all inherited state.
        return new(layerType, elementType, layerIssue)
        {
            Colors = BlockColorContext.Resolve(element, parent.Colors, inside),
            LayerName = PreviewViewState.EffectiveLayer(element, parent.LayerName, inside)
        };

        (string Type, string? Issue) ResolveExisting(string? name)
        {
            // Empty names, Continuous, its localized name and the By* keywords all map to
            // Continuous with no issue.
            if (string.IsNullOrEmpty(name) || name.Equals("Continuous", StringComparison.OrdinalIgnoreCase)
                || name == "连续" || name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
                return ("Continuous", null);
            var definition = element.Document.LineTypes[name]?.Definition;
            if (definition is null)
                return ("Continuous", "块继承线型缺少定义，回退 Continuous：" + name);
            // Shape and text linetypes fall back to Continuous with an issue rather than being
            // drawn.
            if (definition.IsShape || definition.TextShapeLTInfos?.Count > 0)
                return ("Continuous", "块继承文字/形状线型尚未实现，回退 Continuous：" + name);
            return (definition.Name, null);
        }
    }
}

/// <summary>一个 INSERT 实例可内联绘制，但 BLOCK definition 缓存必须包含完整继承上下文。</summary>
internal readonly record struct BlockRenderKey(long DefinitionId, BlockLineTypeContext Context);
