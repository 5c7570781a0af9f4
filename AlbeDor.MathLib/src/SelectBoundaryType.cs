 
/*
 * Three-way choice of selection boundary: none, entity or area.
 */
namespace AlbeDor.MathLib
{
    public enum SelectBoundaryType
    {
        none,
        entity,
        area
    }
}
