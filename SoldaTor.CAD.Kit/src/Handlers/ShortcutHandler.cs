namespace SoldaTor.CAD.Kit.Handlers
{
    /// <summary>
    /// The kit's global shortcut handler, one per host (registered by KitModule.AddKitServices).
    /// </summary>
    public sealed class ShortcutHandler
    {
    }
}
