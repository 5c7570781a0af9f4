/*
 * Three boundary actions for hatches: Dig, Fill and Separate, numbered from zero.
 */
namespace Alrato.CAD.Kit.Hatches.Tools.Models;

public enum HatchBoundaryAction
{
    Dig,
    Fill,
    Separate
}
