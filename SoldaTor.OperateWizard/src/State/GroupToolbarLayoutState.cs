/*
 * Toolbar width modes and placement anchors. Explicit values fix each member's number; Auto and
 * None are zero, the defaults.
 */
using System.Reflection;

namespace SoldaTor.OperateWizard.State;

[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public enum GroupToolbarWidthMode
{
    Auto = 0,
    Manual = 1
}

[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public enum GroupToolbarPlacementAnchor
{
    None = 0,
    Left = 1,
    Right = 2,
    Top = 3,
    Bottom = 4
}
