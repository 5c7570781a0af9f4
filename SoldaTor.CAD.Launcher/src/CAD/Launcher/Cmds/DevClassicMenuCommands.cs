/*
 * Two AutoCAD commands in the SoldaTorGroup group load or unload the classic menu on demand by
 * passing true or false to TheLauncherApp.QueueClassicMenu, which alerts and returns when no
 * drawing is open.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace SoldaTor.CAD.Launcher.Cmds
{
    public sealed class DevLoadClassicMenuCmd
    {
        /// <summary>
        /// Holds the same global name given to the CommandMethod attribute below.
        /// </summary>
        public const string GlobalName = "SoldaTorDevLoadClassicMenu";

        [CommandMethod("SoldaTorGroup", "SoldaTorDevLoadClassicMenu", CommandFlags.Modal)]
        public void Run()
        {
            TheLauncherApp.QueueClassicMenu(true);
        }
    }

    public sealed class DevUnloadClassicMenuCmd
    {
        public const string GlobalName = "SoldaTorDevUnloadClassicMenu";

        [CommandMethod("SoldaTorGroup", "SoldaTorDevUnloadClassicMenu", CommandFlags.Modal)]
        public void Run()
        {
            TheLauncherApp.QueueClassicMenu(false);
        }
    }
}
