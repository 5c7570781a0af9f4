/*
 * Bit flags choosing which properties a selection match compares.
 */
namespace Alrato.CAD.Kit.Selection.Query.Models;

[Flags]
public enum SelectionMatchFields
{
    None = 0,
    EntityType = 1,
    Layer = 2,
    Color = 4,
    Linetype = 8,
    BlockName = 16,
    DimensionStyle = 32,
    TextStyle = 64,
    TextHeight = 128,
    LineWeight = 256,
    HatchPattern = 512,
    /// <summary>
    /// Default combines the first four bits: 1 | 2 | 4 | 8 = 15.
    /// </summary>
    Default = EntityType | Layer | Color | Linetype
}
