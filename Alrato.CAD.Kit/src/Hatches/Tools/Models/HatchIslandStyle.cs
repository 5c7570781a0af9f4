/*
 * Three island styles for hatches; Normal, being zero, is the default value.
 */
namespace Alrato.CAD.Kit.Hatches.Tools.Models;

public enum HatchIslandStyle
{
    Normal,
    Outer,
    Ignore
}
