/*
 * Target text type for conversion: DBText or MText; DBText is the default.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public enum TextConversionTarget
{
    DBText,
    MText
}
