/*
 * Outcomes of resolving a material reference: resolved, or one of five unresolved states.
 */
namespace SoldaTor.Infrastructure.Projects
{
    public enum ShoubianMaterialReferenceStatus
    {
        Resolved,
        Missing,
        MaterialNotFound,
        MaterialInactive,
        Ambiguous,
        InvalidUsage
    }
}
