/*
 * Font replacement scope: only missing fonts, or an override of selected ones.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public enum FontReplacementMode
{
    MissingOnly,
    OverrideSelected
}
