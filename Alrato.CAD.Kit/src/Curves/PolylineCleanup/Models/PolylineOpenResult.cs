/*
 * A per-object outcome record: the identifier, whether the object changed, and a reason text.
 */
namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

public sealed record PolylineOpenResult(string ObjectIdentifier, bool Changed, string Reason);
