/*
 * Color cell editor that parses, formats and picks a CadColorValue and rejects the color kinds the
 * column does not allow.
 */
using Alrato.UI.CAD.Pickers;
using Alrato.UI.CAD.Values;

namespace Alrato.UI.CAD.DataGrid;

public sealed class CadColorCellEditor : CadValueCellEditor<CadColorValue>
{
    public bool AllowByLayerByBlock { get; set; } = true;

    public bool AllowTrueColor { get; set; } = true;

    protected override bool TryParse(string text, out CadColorValue value)
    {
        var ok = CadColorValue.TryParse(text, out var parsed);
        value = ok ? parsed : null;
        // A parsed value of a disallowed kind is still stored in value, but the call returns
        // false; for example, ByBlock text with AllowByLayerByBlock off fails.
        return ok && (AllowByLayerByBlock ||
                      parsed.Kind is not (CadColorKind.ByLayer or CadColorKind.ByBlock)) &&
               (AllowTrueColor || parsed.Kind != CadColorKind.TrueColor);
    }

    protected override string Format(CadColorValue value) => value?.ToSemanticString() ?? "";

    /// <summary>
    /// The picker gets the same two flags, so typed colors and picked colors follow one rule.
    /// </summary>
    protected override CadPickerResult<CadColorValue> Pick(CadColorValue? initial) =>
        PickerFacade.PickColor(new CadColorPickerOptions
        {
            InitialColor = initial, AllowByLayerByBlock = AllowByLayerByBlock, AllowTrueColor = AllowTrueColor
        });
}
