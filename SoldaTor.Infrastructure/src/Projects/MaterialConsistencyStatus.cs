/*
 * Three-state result of a material comparison: consistent, different or unrecognized.
 */
namespace SoldaTor.Infrastructure.Projects
{
    public enum MaterialConsistencyStatus
    {
        Consistent,
        Different,
        Unrecognized
    }
}
