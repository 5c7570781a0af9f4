namespace Alrato.CAD.Kit.Selection.Query.Models;

/// <summary>所选字段、比较方法与值构成的叶子条件。</summary>
public sealed record SelectionCondition(SelectionField Field, SelectionOperator Operator,
    SelectionValue Value, SelectionValue? Upper = null, bool Enabled = true)
    : SelectionExpression(Enabled);
