namespace Alrato.CAD.Kit.Selection.Query.Models;

/// <summary>不可变布尔表达式树的基类。</summary>
public abstract record SelectionExpression(bool Enabled);
