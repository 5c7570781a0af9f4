/*
 * Comparison operators for selection conditions, from Equal through Between; Equal is the default.
 */
namespace Alrato.CAD.Kit.Selection.Query.Models;

public enum SelectionOperator
{
    Equal,
    NotEqual,
    Glob,
    Greater,
    GreaterOrEqual,
    Less,
    LessOrEqual,
    Between
}
