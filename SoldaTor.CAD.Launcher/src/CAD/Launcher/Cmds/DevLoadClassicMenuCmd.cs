/*
 * Registers a modal command in the SoldaTorGroup group that queues loading of the classic menu
 * into the active drawing.
 */
using ZwSoft.ZwCAD.Runtime;

namespace SoldaTor.CAD.Launcher.Cmds;

public sealed class DevLoadClassicMenuCmd
{
    public const string GlobalName = "SoldaTorDevLoadClassicMenu";

    [CommandMethod("SoldaTorGroup", GlobalName, CommandFlags.Modal)]
    public void Run()
    {
        TheLauncherApp.QueueClassicMenu(true);
    }
}
