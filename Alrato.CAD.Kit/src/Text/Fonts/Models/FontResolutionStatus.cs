/*
 * Resolution outcome of a font lookup; Resolved is zero and the default.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public enum FontResolutionStatus
{
    Resolved,
    Missing,
    Unverified,
    Failed,
    NotDeclared
}
