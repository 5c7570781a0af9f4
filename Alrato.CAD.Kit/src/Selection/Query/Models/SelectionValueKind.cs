/*
 * Kinds of value a selection condition may carry; Text is the default.
 */
namespace Alrato.CAD.Kit.Selection.Query.Models;

public enum SelectionValueKind
{
    Text,
    Symbol,
    Number,
    Color,
    LineWeight,
    Pattern
}
