/*
 * One tile in a quick-access list: either the shared add tile or a tile wrapping one command.
 */
namespace SoldaTor.OperateWizard.Models;

public sealed class QuickAccessTileModel
{
    private QuickAccessTileModel(ButtonModel? command, bool isAddTile)
    {
        Command = command;
        IsAddTile = isAddTile;
    }

    public static QuickAccessTileModel AddTile { get; } = new(null, true);
    public ButtonModel? Command { get; }
    public bool IsAddTile { get; }

    /// <summary>
    /// A null command throws ArgumentNullException, so only AddTile has a null Command.
    /// </summary>
    public static QuickAccessTileModel ForCommand(ButtonModel command)
        => new(command ?? throw new ArgumentNullException(nameof(command)), false);
}
