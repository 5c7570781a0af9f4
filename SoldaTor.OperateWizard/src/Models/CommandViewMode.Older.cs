namespace SoldaTor.OperateWizard.Models;

/// <summary>
/// Controls how a command group is projected in the operating wizard.
/// </summary>
public enum CommandViewMode
{
    /// <summary>
    /// Keep the original vertical list projection.
    /// </summary>
    List = 0,

    /// <summary>
    /// Project commands with resolved grid metadata as a compact grid.
    /// Missing metadata falls back to the list projection at the card level.
    /// </summary>
    Grid = 1
}
