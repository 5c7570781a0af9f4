/*
 * Spacing levels. ExtraCompact is -1, so Compact is the default zero value.
 */
namespace SoldaTor.OperateWizard.Models;

public enum CommandSpacingDensity
{
    ExtraCompact = -1,
    Compact,
    Standard,
    Relaxed,
    ExtraRelaxed
}
