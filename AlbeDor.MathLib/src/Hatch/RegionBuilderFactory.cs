/*
 * Gets a region builder from RegionBuilder.createObjectEnt, returning null instead of throwing.
 */
namespace AlbeDor.MathLib.Hatch
{
    internal static class RegionBuilderFactory
    {
        internal static IRegionBuilder createObject()
        {
            try
            {
                return RegionBuilder.createObjectEnt();
            }
            catch
            {
                // Any exception from creation ends up here, so callers must handle null.
                return null;
            }
        }
    }
}
