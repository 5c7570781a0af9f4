/*
 * Names the two roaming modes, Walking and Roaming.
 */
namespace AlbeDor.RenderUtils
{
    public enum RoamingMode
    {
        Walking, Roaming
    }
}
