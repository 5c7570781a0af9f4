/*
 * Properties a selection query can test; plain values from zero, unlike the flag bits.
 */
namespace Alrato.CAD.Kit.Selection.Query.Models;

public enum SelectionField
{
    EntityType,
    Layer,
    Color,
    Linetype,
    BlockName,
    DimensionStyle,
    TextStyle,
    TextHeight,
    LineWeight,
    HatchPattern
}
