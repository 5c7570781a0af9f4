/*
 * Carries one layer's state and its roles as input to isolation planning.
 */
namespace Alrato.CAD.Kit.Layers.Isolation.Models;
public sealed record LayerIsolationInput(string Key, string Name, bool IsOff, bool IsFrozen, bool IsLocked, bool IsDependent, bool IsCurrent, bool IsTarget);
