/*
 * Kinds of structural text change: Convert, Mask or Justify; Convert is the default.
 */
namespace Alrato.CAD.Kit.Text.Editing.Services;

internal enum TextStructureKind
{
    Convert,
    Mask,
    Justify
}
