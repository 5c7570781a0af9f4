/*
 * Record pairing an entity key with its owner key.
 */
namespace Alrato.CAD.Kit.Delivery.Dependencies.Models;

public sealed record DependencyReference(string EntityKey, string OwnerKey);
