/*
 * Whether a group toolbar's width is sized automatically or set manually.
 */
using System.Reflection;

namespace SoldaTor.OperateWizard.State;

[Obfuscation(
    Feature = "renaming",
    Exclude = true,
    ApplyToMembers = true)]
public enum GroupToolbarWidthMode
{
    Auto = 0,

    Manual = 1
}
