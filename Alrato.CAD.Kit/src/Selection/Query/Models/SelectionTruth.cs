/*
 * Three-valued result that allows Unknown besides False and True; False is the default.
 */
namespace Alrato.CAD.Kit.Selection.Query.Models;

public enum SelectionTruth
{
    False,
    True,
    Unknown
}
