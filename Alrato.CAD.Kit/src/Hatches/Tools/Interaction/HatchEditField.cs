/*
 * Bit flags marking which hatch fields an edit touches; None means no bits are set.
 */
namespace Alrato.CAD.Kit.Hatches.Tools.Interaction;

[Flags]
internal enum HatchEditField
{
    None = 0,
    Pattern = 1,
    Scale = 2,
    Angle = 4,
    Origin = 8,
    Layer = 16,
    Order = 32
}
