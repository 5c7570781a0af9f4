/*
 * Whether selection colors stay as stored or are resolved by layer.
 */
namespace Alrato.CAD.Kit.Selection.Query.Models;

public enum SelectionColorMode
{
    Stored,
    ResolveByLayer
}
