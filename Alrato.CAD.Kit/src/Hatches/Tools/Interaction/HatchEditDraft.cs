/*
 * Holds the hatch edit panel's pending values and turns them into a patch. Fields is a flag set
 * naming the values the user touched. CreatePatch passes a value only when its flag is set and
 * null otherwise.
 */
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Interaction;

/// <summary>面板草稿→补丁</summary>
internal sealed record HatchEditDraft
{
    internal HatchEditField Fields { get; init; } = HatchEditField.None;
    internal string PatternName { get; init; } = "";
    internal bool CustomPattern { get; init; }
    internal double? Scale { get; init; }
    internal string ScaleText { get; init; } = "";
    internal double? Angle { get; init; }
    internal string AngleText { get; init; } = "";
    internal HatchWorldPoint? Origin { get; init; }
    internal string LayerName { get; init; } = "";
    internal HatchDrawOrder? Order { get; init; }

    /// <summary>
    /// True when any bit of field is also set in Fields, so a combined flag matches if at least one
    /// part is present.
    /// </summary>
    internal bool Has(HatchEditField field)
        => (Fields & field) != HatchEditField.None;

    internal HatchEditPatch CreatePatch()
    {
        // The pattern name is trimmed but the layer name is passed as entered; CustomPattern
        // counts only when the Pattern flag is set.
        return new HatchEditPatch(
            Has(HatchEditField.Pattern) ? PatternName.Trim() : null,
            Has(HatchEditField.Pattern) && CustomPattern,
            Has(HatchEditField.Scale) ? Scale : null,
            Has(HatchEditField.Angle) ? Angle : null,
            Has(HatchEditField.Origin) ? Origin : null,
            Has(HatchEditField.Layer) ? LayerName : null)
        {
            DrawOrder = Has(HatchEditField.Order) ? Order : null
        };
    }
}
