/*
 * Position states for a triangle; Front is 0, the default.
 */
namespace AlbeDor.MathLib
{
    public enum TriCoverState
    {
        Front,
        Splite,
        Back,
        Coplanar,
        Undefine,
        Both_Pos
    }
}
