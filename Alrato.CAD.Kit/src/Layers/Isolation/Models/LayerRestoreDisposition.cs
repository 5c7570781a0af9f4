/*
 * Restore outcomes per layer: Restore, AlreadyRestored, Missing or Conflict; Restore is the
 * default.
 */
namespace Alrato.CAD.Kit.Layers.Isolation.Models;

public enum LayerRestoreDisposition
{
    Restore,
    AlreadyRestored,
    Missing,
    Conflict
}
