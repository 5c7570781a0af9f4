/*
 * Registers a modal command in the SoldaTorGroup group that queues unloading of the classic menu
 * from the active drawing.
 */
using ZwSoft.ZwCAD.Runtime;

namespace SoldaTor.CAD.Launcher.Cmds;

public sealed class DevUnloadClassicMenuCmd
{
    public const string GlobalName = "SoldaTorDevUnloadClassicMenu";

    [CommandMethod("SoldaTorGroup", GlobalName, CommandFlags.Modal)]
    public void Run()
    {
        TheLauncherApp.QueueClassicMenu(false);
    }
}
