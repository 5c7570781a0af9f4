using Alrato.CAD.Kit.Selection.Query.Models;

namespace Alrato.CAD.Kit.Selection.Query.Calculation;

/// <summary>
/// "Similar to these references": each reference gives an AND of Equal conditions on the chosen
/// fields it has a value for; the references are ORed. Identical reference groups appear once.
/// </summary>
public static class SelectionSimilarityBuilder
{
    public static SelectionExpression Build(IEnumerable<SelectionEntitySnapshot> references, SelectionMatchFields fields)
    {
        if (references is null) throw new ArgumentNullException(nameof(references));
        if (fields == SelectionMatchFields.None) throw new ArgumentException("请至少选择一个相似属性。");
        var groups = new List<SelectionExpression>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var reference in references)
        {
            var conditions = Enum.GetValues(typeof(SelectionField)).Cast<SelectionField>()
                .Where(field => (fields & SelectionFieldNames.Flag(field)) != 0 && reference.Values.ContainsKey(field))
                .Select(field => (SelectionExpression)new SelectionCondition(field, SelectionOperator.Equal, reference.Values[field]))
                .ToArray();
            if (conditions.Length == 0) continue;
            if (!seen.Add(SelectionQueryEvaluator.Describe(new SelectionGroup(SelectionJunction.And, conditions)))) continue;
            groups.Add(new SelectionGroup(SelectionJunction.And, conditions));
        }
        if (groups.Count == 0) throw new ArgumentException("参考对象没有所选属性的值。");
        return groups.Count == 1 ? groups[0] : new SelectionGroup(SelectionJunction.Or, groups);
    }
}

/// <summary>
/// The simple page: values of one field are ORed, fields are joined by the chosen junction, and
/// Exclude wraps the whole filter in NOT.
/// </summary>
public static class SelectionSimpleFilterBuilder
{
    public static SelectionExpression Build(IEnumerable<SelectionCondition> conditions, SelectionJunction junction, bool exclude)
    {
        if (conditions is null) throw new ArgumentNullException(nameof(conditions));
        if (junction is not (SelectionJunction.And or SelectionJunction.Or)) throw new ArgumentOutOfRangeException(nameof(junction));
        var parts = conditions
            .GroupBy(condition => condition.Field)
            .Select(group => group.Count() == 1 ? (SelectionExpression)group.First() : new SelectionGroup(SelectionJunction.Or, group))
            .ToArray();
        if (parts.Length == 0) throw new ArgumentException("请至少启用一个条件值。");
        SelectionExpression filter = new SelectionGroup(junction, parts);
        return exclude ? new SelectionGroup(SelectionJunction.Not, [filter]) : filter;
    }
}
