/*
 * Two-value hatch draw order; Front is zero and the enum default.
 */
namespace Alrato.CAD.Kit.Hatches.Tools.Models;

public enum HatchDrawOrder
{
    Front,
    Back
}
