/*
 * Colour kinds, stored as a byte: by layer, by block, an ACI index, or a true colour.
 */
namespace Alrato.UI.CAD.Values;

public enum CadColorKind : byte { ByLayer, ByBlock, Aci, TrueColor }
