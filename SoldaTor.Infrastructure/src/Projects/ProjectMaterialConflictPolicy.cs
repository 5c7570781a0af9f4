/*
 * Chooses whether a conflicting material is skipped or replaced.
 */
namespace SoldaTor.Infrastructure.Projects
{
    public enum ProjectMaterialConflictPolicy
    {
        Skip = 0,
        Replace = 1
    }
}
