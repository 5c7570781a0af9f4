/*
 * Classifies a point as Outside, Inside or on the Boundary; Outside is the default.
 */
namespace Alrato.CAD.Kit.Hatches.Tools.Models;

public enum HatchPointLocation
{
    Outside,
    Inside,
    Boundary
}
