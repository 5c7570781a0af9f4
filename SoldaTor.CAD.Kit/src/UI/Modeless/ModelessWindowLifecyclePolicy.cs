/*
 * Lifetime scope for a modeless window: application, document, or kept alive.
 */
namespace SoldaTor.CAD.Kit.UI.Modeless
{
    public enum ModelessWindowLifecyclePolicy
    {
        ApplicationScoped,

        DocumentScoped,

        KeepAlive,
    }
}
