/*
 * Validates and evaluates selection query trees against per-entity snapshots. Normalize checks the
 * options and every enabled condition, and strips disabled nodes; it must run before
 * EvaluateNormalized, and Evaluate does both in one call. Evaluation walks the tree with
 * three-valued logic, so a missing or mismatched field, or any snapshot error, yields Unknown
 * rather than False. SelectionFieldNames ties each field to its value kind and bit flag, and
 * SelectionGlob supplies case-insensitive wildcard matching for the Glob operator.
 */
using Alrato.CAD.Kit.Selection.Query.Models;

namespace Alrato.CAD.Kit.Selection.Query.Calculation;

public static class SelectionFieldNames
{
    /// <summary>
    /// Gives the display label for each field; a value outside the listed fields throws.
    /// </summary>
    public static string Label(SelectionField field) => field switch
    {
        SelectionField.EntityType => "类型",
        SelectionField.Layer => "图层",
        SelectionField.Color => "颜色",
        SelectionField.Linetype => "线型",
        SelectionField.BlockName => "块有效名",
        SelectionField.DimensionStyle => "标注样式",
        SelectionField.TextStyle => "文字样式",
        SelectionField.TextHeight => "名义字高",
        SelectionField.LineWeight => "线宽",
        SelectionField.HatchPattern => "填充图案",
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    /// <summary>
    /// Each field becomes one bit by its enum ordinal, so a field with ordinal 3 maps to flag value
    /// 8.
    /// </summary>
    public static SelectionMatchFields Flag(SelectionField field)
        => (SelectionMatchFields)(1 << (int)field);

    /// <summary>
    /// Normalize requires a condition's value kind to equal this result. Unlisted fields such as
    /// Layer or BlockName compare as Symbol.
    /// </summary>
    public static SelectionValueKind Kind(SelectionField field) => field switch
    {
        SelectionField.EntityType => SelectionValueKind.Text,
        SelectionField.Color => SelectionValueKind.Color,
        SelectionField.TextHeight => SelectionValueKind.Number,
        SelectionField.LineWeight => SelectionValueKind.LineWeight,
        SelectionField.HatchPattern => SelectionValueKind.Pattern,
        _ => SelectionValueKind.Symbol,
    };
}

public static class SelectionGlob
{
    private const char Star = '*';
    private const char Any = '?';
    private const char Escape = '\\';

    /// <summary>
    /// Special marks an unescaped '*' or '?'. Escaped characters and all other characters are
    /// literal.
    /// </summary>
    private readonly record struct Token(char Value, bool Special);

    private static List<Token> Parse(string pattern)
    {
        var tokens = new List<Token>();
        for (var index = 0; index < pattern.Length; index++)
        {
            var ch = pattern[index];
            if (ch == Escape)
            {
                // A backslash makes the next character literal, so \* matches only a star. A
                // trailing backslash has nothing to escape and throws.
                if (++index == pattern.Length)
                    throw new ArgumentException("通配符末尾缺少被转义字符。");
                tokens.Add(new Token(pattern[index], false));
                continue;
            }

            tokens.Add(new Token(ch, ch is Star or Any));
        }

        return tokens;
    }

    /// <summary>
    /// Parses only for the exceptions, so a null pattern or a dangling backslash is rejected before
    /// a query runs.
    /// </summary>
    public static void Validate(string pattern) => Parse(pattern ??
        throw new ArgumentNullException(nameof(pattern)));

    public static bool IsMatch(string value, string pattern)
    {
        var tokens = Parse(pattern);
        // current[i] is true when the tokens consumed so far can match the first i characters of
        // value. Before any token, only the empty prefix matches.
        var current = new bool[value.Length + 1];
        current[0] = true;
        foreach (var (token, special) in tokens)
        {
            var next = new bool[value.Length + 1];
            if (special && token == Star)
            {
                // A star keeps every reachable prefix and extends it by any number of characters.
                // For value "ab", the row after token 'a' is [F,T,F], and the star turns it into
                // [F,T,T].
                next[0] = current[0];
                for (var column = 1; column <= value.Length; column++)
                    next[column] = current[column] || next[column - 1];
                current = next;
                continue;
            }

            // Every other token consumes exactly one character, so next[0] stays false. Literals
            // compare case-insensitively, one character at a time.
            for (var column = 1; column <= value.Length; column++)
                next[column] = current[column - 1] && (
                    (special && token == Any) || string.Equals(
                        value[column - 1].ToString(),
                        token.ToString(),
                        StringComparison.OrdinalIgnoreCase));
            current = next;
        }

        // The result is true only when the whole value is consumed, so an empty pattern matches
        // only an empty value.
        return current[value.Length];
    }
}

public static class SelectionQueryEvaluator
{
    /// <summary>
    /// Returns a validated tree with disabled nodes removed. It throws ArgumentException for
    /// invalid options, for invalid conditions, or when no enabled node remains.
    /// </summary>
    public static SelectionExpression Normalize(SelectionExpression expression, SelectionQueryOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // The tolerance must be finite and non-negative because EvaluateNode compares absolute
        // differences against it.
        if (double.IsNaN(options.AbsoluteTolerance) || double.IsInfinity(options.AbsoluteTolerance) ||
            options.AbsoluteTolerance < 0 || !Enum.IsDefined(options.ColorMode.GetType(), options.ColorMode))
            throw new ArgumentException("颜色模式或绝对容差无效。");

        return Visit(expression) ?? throw new ArgumentException("没有启用的条件，不能查询。");
    }

    private static SelectionExpression? Visit(SelectionExpression expression)
    {
        if (expression is null) throw new ArgumentException("条件不能为 null。");
        // A disabled node becomes null so that the enclosing group drops it.
        if (!expression.Enabled) return null;

        switch (expression)
        {
            case SelectionCondition condition:
                if (!Enum.IsDefined(condition.Field.GetType(), condition.Field) || !Enum.IsDefined(condition.Operator.GetType(), condition.Operator) ||
                    condition.Value is null || condition.Value.Text is null ||
                    condition.Value.Identity is null || condition.Value.Category is null ||
                    condition.Value.Kind != SelectionFieldNames.Kind(condition.Field))
                    throw new ArgumentException("条件字段、值类型或操作无效。");
                // Category and IsSolid apply only to hatch pattern values, and an empty category
                // means any category.
                if (condition.Value.Kind == SelectionValueKind.Pattern &&
                    condition.Value.Category is not ("" or "PreDefined" or "UserDefined" or "CustomDefined"))
                    throw new ArgumentException("填充类别无效。");
                if (condition.Value.Kind != SelectionValueKind.Pattern &&
                    (condition.Value.Category.Length > 0 || condition.Value.IsSolid is not null))
                    throw new ArgumentException("只有填充字段可以指定类别与实心条件。");
                var numeric = condition.Value.Kind == SelectionValueKind.Number;
                // Non-numeric kinds allow only equality, inequality and glob. Ordering operators
                // and Between are numeric-only.
                if (!numeric && condition.Operator is not (
                    SelectionOperator.Equal or SelectionOperator.NotEqual or SelectionOperator.Glob))
                    throw new ArgumentException("该字段只支持等值、不等值或名称通配符。");
                if (condition.Operator == SelectionOperator.Glob)
                {
                    if (numeric) throw new ArgumentException("数值不支持通配符。");
                    SelectionGlob.Validate(condition.Value.Text);
                }
                if (numeric && (double.IsNaN(condition.Value.Number) || double.IsInfinity(condition.Value.Number)))
                    throw new ArgumentException("数值必须有限。");
                // Between is a closed range from Value to Upper, so Value 2 with Upper 5 accepts 2
                // through 5. Upper is rejected for every other operator.
                if (condition.Operator == SelectionOperator.Between)
                {
                    if (condition.Upper is not { Kind: SelectionValueKind.Number } ||
                        double.IsNaN(condition.Upper.Number) || double.IsInfinity(condition.Upper.Number) ||
                        condition.Value.Number > condition.Upper.Number)
                        throw new ArgumentException("闭区间上下界无效。");
                }
                else if (condition.Upper is not null) throw new ArgumentException("只有闭区间需要上界。");
                return condition;
            // A group whose junction is not a defined enum value falls through to the default
            // branch and throws.
            case SelectionGroup group when Enum.IsDefined(group.Junction.GetType(), group.Junction):
                // Children are normalized recursively and disabled ones are dropped. An empty
                // group throws, and NOT must keep exactly one child because EvaluateNode reads
                // only Children[0].
                var children = group.Children.Select(Visit).Where(child => child is not null).Cast<SelectionExpression>().ToArray();
                if (children.Length == 0 || (group.Junction == SelectionJunction.Not && children.Length != 1))
                    throw new ArgumentException("条件组不能为空，NOT 必须恰好一个有效子项。");
                return new SelectionGroup(group.Junction, children, true);
            default:
                throw new ArgumentException("未知条件组。");
        }
    }

    /// <summary>
    /// Collects the distinct fields that conditions reference, sorted by enum order. Any node that
    /// is not a condition is cast to a group, so a node of another type throws.
    /// </summary>
    public static IReadOnlyList<SelectionField> Fields(SelectionExpression expression)
    {
        var fields = new HashSet<SelectionField>();
        static void Walk(SelectionExpression node, HashSet<SelectionField> result)
        {
            if (node is SelectionCondition condition)
            {
                result.Add(condition.Field);
                return;
            }

            foreach (var child in ((SelectionGroup)node).Children) Walk(child, result);
        }

        Walk(expression, fields);
        return fields.OrderBy(static x => x).ToArray();
    }

    public static SelectionTruth Evaluate(
        SelectionEntitySnapshot snapshot,
        SelectionExpression expression,
        SelectionQueryOptions options)
    {
        var normalized = Normalize(expression, options);
        return EvaluateNormalized(snapshot, normalized, options);
    }

    internal static SelectionTruth EvaluateNormalized(
        SelectionEntitySnapshot snapshot,
        SelectionExpression expression,
        SelectionQueryOptions options)
    {
        // Any recorded snapshot error makes the whole result Unknown, and the expression is not
        // consulted.
        return snapshot.Errors.Count > 0 ? SelectionTruth.Unknown : EvaluateNode(snapshot, expression, options);
    }

    private static SelectionTruth EvaluateNode(
        SelectionEntitySnapshot snapshot,
        SelectionExpression node,
        SelectionQueryOptions options)
    {
        switch (node)
        {
            case SelectionCondition condition:
                // A field that the snapshot lacks, or one of a different kind, gives Unknown
                // rather than False, so a NOT over it also stays Unknown.
                if (!snapshot.Values.TryGetValue(condition.Field, out var actual))
                    return SelectionTruth.Unknown;
                if (actual.Kind != condition.Value.Kind) return SelectionTruth.Unknown;
                bool matched;
                // Glob matches the text, then applies the hatch category and solid filters to
                // pattern values.
                if (condition.Operator == SelectionOperator.Glob)
                    matched = SelectionGlob.IsMatch(actual.Text, condition.Value.Text)
                        && PatternMatches(actual, condition.Value);
                else if (actual.Kind == SelectionValueKind.Number)
                {
                    var left = actual.Number;
                    var right = condition.Value.Number;
                    if (double.IsNaN(left) || double.IsInfinity(left)) return SelectionTruth.Unknown;
                    // Tolerance applies only to Equal and NotEqual; the ordered operators and
                    // Between compare exactly. With tolerance 0.01, left 2.005 and right 2.0 count
                    // as Equal and also as Greater.
                    var sameWithinTolerance = Math.Abs(left - right) <= options.AbsoluteTolerance;
                    matched = condition.Operator switch
                    {
                        SelectionOperator.Equal => sameWithinTolerance,
                        SelectionOperator.NotEqual => !sameWithinTolerance,
                        SelectionOperator.Greater => left > right,
                        SelectionOperator.GreaterOrEqual => left >= right,
                        SelectionOperator.Less => left < right,
                        SelectionOperator.LessOrEqual => left <= right,
                        SelectionOperator.Between => left >= right && left <= condition.Upper!.Number,
                        _ => false,
                    };
                }
                else
                {
                    // An empty expected identity falls back to case-insensitive text comparison.
                    // Otherwise identities compare ordinally, except pattern identities, which
                    // ignore case. Pattern filters are folded into same, so NotEqual is true when
                    // either the name or a filter differs.
                    var same = (condition.Value.Identity.Length == 0
                        ? string.Equals(actual.Text, condition.Value.Text, StringComparison.OrdinalIgnoreCase)
                        : string.Equals(actual.Identity, condition.Value.Identity,
                            actual.Kind == SelectionValueKind.Pattern
                                ? StringComparison.OrdinalIgnoreCase
                                : StringComparison.Ordinal))
                        && PatternMatches(actual, condition.Value);
                    matched = condition.Operator == SelectionOperator.NotEqual ? !same : same;
                }

                return matched ? SelectionTruth.True : SelectionTruth.False;

            default:
                var group = (SelectionGroup)node;
                if (group.Junction == SelectionJunction.Not)
                    return Not(EvaluateNode(snapshot, group.Children[0], options));
                // AND starts at True and OR starts at False, the identity value of each. Every
                // child is evaluated, with no short-circuit.
                var value = group.Junction == SelectionJunction.And ? SelectionTruth.True : SelectionTruth.False;
                foreach (var child in group.Children)
                {
                    var next = EvaluateNode(snapshot, child, options);
                    value = group.Junction == SelectionJunction.And ? And(value, next) : Or(value, next);
                }
                return value;
        }
    }

    /// <summary>
    /// Uses Kleene logic: False dominates AND and True dominates OR, and otherwise any Unknown
    /// gives Unknown. For example, And(Unknown, False) is False, but And(Unknown, True) is Unknown.
    /// </summary>
    public static SelectionTruth And(SelectionTruth a, SelectionTruth b) => a == SelectionTruth.False || b == SelectionTruth.False
        ? SelectionTruth.False : a == SelectionTruth.Unknown || b == SelectionTruth.Unknown ? SelectionTruth.Unknown : SelectionTruth.True;
    public static SelectionTruth Or(SelectionTruth a, SelectionTruth b) => a == SelectionTruth.True || b == SelectionTruth.True
        ? SelectionTruth.True : a == SelectionTruth.Unknown || b == SelectionTruth.Unknown ? SelectionTruth.Unknown : SelectionTruth.False;
    public static SelectionTruth Not(SelectionTruth value) => value == SelectionTruth.Unknown ? value
        : value == SelectionTruth.True ? SelectionTruth.False : SelectionTruth.True;

    /// <summary>
    /// Builds a one-line text form. Numbers use round-trip invariant formatting, Between appends
    /// the upper bound after a dash, and hatch category and solid flags appear as bracketed tags.
    /// Groups are parenthesised, and a NOT group prefixes its child.
    /// </summary>
    public static string Describe(SelectionExpression expression) => expression switch
    {
        SelectionCondition condition => $"{SelectionFieldNames.Label(condition.Field)} {OperatorLabel(condition.Operator)} {(condition.Value.Kind == SelectionValueKind.Number ? condition.Value.Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : condition.Value.Text)}{(condition.Upper is null ? "" : $" — {condition.Upper.Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}")}{(condition.Value.Category.Length == 0 ? "" : $" [类别={condition.Value.Category}]")}{(condition.Value.IsSolid is null ? "" : condition.Value.IsSolid == true ? " [实心]" : " [非实心]")}",
        SelectionGroup group => $"({(group.Junction == SelectionJunction.Not ? "非 " : "")}{string.Join(group.Junction == SelectionJunction.Or ? " 或 " : " 且 ", group.Children.Select(Describe))})",
        _ => throw new ArgumentException("未知条件。"),
    };

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// An undefined operator falls back to the enum's own name instead of throwing.
    /// </summary>
    public static string OperatorLabel(SelectionOperator operation) => operation switch
    {
        SelectionOperator.Equal => "等于",
        SelectionOperator.NotEqual => "不等于",
        SelectionOperator.Glob => "通配符",
        SelectionOperator.Greater => ">",
        SelectionOperator.GreaterOrEqual => ">=",
        SelectionOperator.Less => "<",
        SelectionOperator.LessOrEqual => "<=",
        SelectionOperator.Between => "闭区间",
        _ => operation.ToString(),
    };

    /// <summary>
    /// Returns true for any expected value that is not a pattern. For patterns, an empty category
    /// or a null IsSolid imposes no constraint, and categories compare ordinally.
    /// </summary>
    private static bool PatternMatches(SelectionValue actual, SelectionValue expected) =>
        expected.Kind != SelectionValueKind.Pattern ||
        ((expected.Category.Length == 0 ||
            string.Equals(actual.Category, expected.Category, StringComparison.Ordinal)) &&
            (expected.IsSolid is null || actual.IsSolid == expected.IsSolid));
}
