/*
 * Edge that a group toolbar is anchored to; None is the zero value.
 */
using System.Reflection;

namespace SoldaTor.OperateWizard.State;

[Obfuscation(
    Feature = "renaming",
    Exclude = true,
    ApplyToMembers = true)]
public enum GroupToolbarPlacementAnchor
{
    None = 0,

    Left = 1,

    Right = 2,

    Top = 3,

    Bottom = 4
}
