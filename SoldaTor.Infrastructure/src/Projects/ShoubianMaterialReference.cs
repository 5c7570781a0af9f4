/*
 * Defines installation positions and the status values for resolving a Shoubian material
 * reference, each with an explicit number.
 */
namespace SoldaTor.Infrastructure.Projects
{
    public enum ProjectMaterialInstallationPosition
    {
        Wall = 0,
        Roof = 1,
        FloorDeck = 2
    }

    public enum ShoubianMaterialReferenceStatus
    {
        Resolved = 0,
        Missing = 1,
        MaterialNotFound = 2,
        MaterialInactive = 3,
        Ambiguous = 4,
        InvalidUsage = 5
    }
}
