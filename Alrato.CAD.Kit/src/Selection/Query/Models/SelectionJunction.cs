/*
 * Junctions joining selection conditions: And, Or or Not; And is the default.
 */
namespace Alrato.CAD.Kit.Selection.Query.Models;

public enum SelectionJunction
{
    And,
    Or,
    Not
}
