/*
 * Three conflict outcomes; None is zero, so an unset value means None.
 */
namespace AlbeDor.Runtime
{
    public enum ComConflictResolve
    {
        None,
        Override,
        ReName
    }
}
