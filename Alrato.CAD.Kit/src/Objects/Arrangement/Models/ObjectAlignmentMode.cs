/*
 * Alignment modes for arranging objects: Near, Far or Center, with Near the default.
 */
namespace Alrato.CAD.Kit.Objects.Arrangement.Models;

public enum ObjectAlignmentMode
{
    Near,
    Far,
    Center
}
