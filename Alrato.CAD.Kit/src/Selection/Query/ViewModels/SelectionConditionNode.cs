/*
 * View model for one node of an editable selection-condition tree: either a group holding child
 * nodes under an AND/OR/NOT junction, or a leaf that compares one field with an operator and text
 * values. Every edit goes through Change, which raises PropertyChanged for the property and for
 * Header and then calls the owner's callback. Build walks the tree top-down into immutable
 * SelectionGroup and SelectionCondition expressions and parses leaf text along the way. From does
 * the reverse and loads an existing expression back into nodes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Alrato.CAD.Kit.Selection.Query.Calculation;
using Alrato.CAD.Kit.Selection.Query.Models;

namespace Alrato.CAD.Kit.Selection.Query.ViewModels;

/// <summary>条件树节点。MVVM：视图模型只管理编辑状态并构造领域表达式。</summary>
internal sealed class SelectionConditionNode : INotifyPropertyChanged {
    /// <summary>
    /// Callback that From passes to every node it creates, invoked after each edit so the owner can
    /// react to any change in the tree.
    /// </summary>
    private readonly System.Action _changed;
    private bool _enabled = true;
    private SelectionField _field = SelectionField.Layer;
    private SelectionOperator _operation = SelectionOperator.Equal;
    private SelectionJunction _junction = SelectionJunction.And;
    private string _text = "";
    private string _upper = "";
    private int _category;
    private int _solid;
    public bool IsGroup { get; }
    public bool IsLeaf => !IsGroup;
    /// <summary>
    /// Adding or removing a child goes through Change, so the owner's callback fires once per
    /// collection change.
    /// </summary>
    public ObservableCollection<SelectionConditionNode> Children { get; } = [];
    public IReadOnlyList<SelectionChoice<SelectionField>> FieldChoices { get; } = System.Enum
        .GetValues(typeof(SelectionField)).Cast<SelectionField>()
        .Select(x => new SelectionChoice<SelectionField>(x, SelectionFieldNames.Label(x)))
        .ToArray();

    /// <summary>
    /// Rebuilt on each read from the current Field: TextHeight offers numeric comparisons and
    /// Between, LineWeight offers only Equal and NotEqual, and every other field offers Equal,
    /// NotEqual and Glob.
    /// </summary>
    public IReadOnlyList<SelectionChoice<SelectionOperator>> OperatorChoices => (Field == SelectionField.TextHeight
            ? new[] {
                SelectionOperator.Equal, SelectionOperator.NotEqual, SelectionOperator.Greater,
                SelectionOperator.GreaterOrEqual, SelectionOperator.Less, SelectionOperator.LessOrEqual,
                SelectionOperator.Between
            }
            : Field == SelectionField.LineWeight
                ? new[] { SelectionOperator.Equal, SelectionOperator.NotEqual } // 线宽只接受显式权重/ByLayer/ByBlock，拒绝通配符与数值比较
                : new[] { SelectionOperator.Equal, SelectionOperator.NotEqual, SelectionOperator.Glob })
        .Select(x => new SelectionChoice<SelectionOperator>(x, OperationLabel(x))).ToArray();
    public IReadOnlyList<SelectionChoice<SelectionJunction>> JunctionChoices { get; } = new[] {
        new SelectionChoice<SelectionJunction>(SelectionJunction.And, "全部满足 AND"),
        new SelectionChoice<SelectionJunction>(SelectionJunction.Or, "任意满足 OR"),
        new SelectionChoice<SelectionJunction>(SelectionJunction.Not, "反转单项 NOT")
    };
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The junction only matters for groups; leaves are created with And.
    /// </summary>
    internal SelectionConditionNode(bool group, System.Action changed, SelectionJunction junction = SelectionJunction.And) {
        IsGroup = group;
        _changed = changed;
        _junction = junction;
        Children.CollectionChanged += (_, _) => Change(nameof(Children));
    }

    public bool Enabled {
        get => _enabled;
        // Unlike Field, these setters don't compare values, so assigning the same value still
        // notifies and calls the callback.
        set {
            _enabled = value;
            Change(nameof(Enabled));
        }
    }

    /// <summary>字段变化清除旧选择，避免 HatchPattern → Color 之类的残留。</summary>
    public SelectionField Field {
        get => _field;
        set {
            // Re-selecting the current field returns early and keeps the text already entered.
            if (_field == value)
                return;
            _field = value;
            // The operator resets to Equal because Equal is in every field's operator list.
            _operation = SelectionOperator.Equal;
            _text = _upper = "";
            _category = 0;
            _solid = 0;
            Change(nameof(Field));
            // The backing fields were written directly, so each dependent property is announced by
            // hand; only Field goes through Change, so the callback fires once.
            Notify(nameof(OperatorChoices));
            Notify(nameof(Operation));
            Notify(nameof(Text));
            Notify(nameof(Upper));
            Notify(nameof(IsPattern));
            Notify(nameof(HasUpper));
            Notify(nameof(Hint));
            Notify(nameof(CategoryIndex));
            Notify(nameof(SolidIndex));
        }
    }
    public SelectionOperator Operation {
        get => _operation;
        set {
            _operation = value;
            Change(nameof(Operation));
            // Switching to or from Between shows or hides the upper-bound input through HasUpper.
            Notify(nameof(HasUpper));
        }
    }
    public SelectionJunction Junction {
        get => _junction;
        set {
            _junction = value;
            Change(nameof(Junction));
        }
    }
    public string Text {
        get => _text;
        set {
            _text = value;
            Change(nameof(Text));
        }
    }
    public string Upper {
        get => _upper;
        set {
            _upper = value;
            Change(nameof(Upper));
        }
    }

    public int CategoryIndex {
        get => _category;
        set {
            _category = value;
            Change(nameof(CategoryIndex));
        }
    }

    /// <summary>实心仅作已真实存在的 IsSolid 比较键。</summary>
    public int SolidIndex {
        get => _solid;
        set {
            _solid = value;
            Change(nameof(SolidIndex));
        }
    }

    public bool IsPattern => IsLeaf && Field == SelectionField.HatchPattern;
    public bool HasUpper => IsLeaf && Operation == SelectionOperator.Between;
    public string Hint => Field switch {
        SelectionField.TextHeight => "名义字高，图形单位；比较按明确绝对容差，小数用点。",
        SelectionField.Color => "ByLayer / ByBlock / ACI:1 / RGB:255,0,0。通配符比较方法令牌。",
        SelectionField.LineWeight => "毫米值如 0.50，或 ByLayer / ByBlock / Default。",
        SelectionField.HatchPattern => "图案名；可同时限定类别与实心语义。",
        _ => "名称默认按字面值比较。通配符仅 *、? 和反斜杠转义；逗号为字面值。"
    };
    /// <summary>
    /// For example, a disabled OR group with three children reads as the disabled prefix plus "Or
    /// (3)", and a leaf using Between appends " … " and Upper.
    /// </summary>
    public string Header => (Enabled ? "" : "[禁用] ") + (IsGroup
        ? $"{Junction} ({Children.Count})" : $"{SelectionFieldNames.Label(Field)} {OperationLabel(Operation)} {Text}{(HasUpper ? $" … {Upper}" : "")}");

    /// <summary>构造不可变查询。分组仍保留。</summary>
    internal SelectionExpression Build() {
        if (IsGroup) {
            // An OR group whose children are all disabled leaves on the first child's field is
            // built inactive with no children, as is any disabled group; otherwise each child is
            // built recursively.
            var mixed = Junction == SelectionJunction.Or && Children.Count > 0
                && Children.All(x => x.IsLeaf && !x.Enabled && x.Field == Children[0].Field);
            var active = Enabled && !mixed;
            return new SelectionGroup(Junction, active
                ? Children.Select(x => x.Build()) : Array.Empty<SelectionExpression>(), active);
        }
        // A disabled leaf still yields a condition, with Equal, an empty value of the field's kind
        // and Enabled false, so no text is parsed.
        if (!Enabled)
            return new SelectionCondition(Field, SelectionOperator.Equal, new SelectionValue(
                             SelectionFieldNames.Kind(Field), "", 0, ""), null, false);
        // The indexes map to fixed values: category 0 means no category, and solid 0, 1 and 2 mean
        // no constraint, true and false; any other index throws.
        var category = CategoryIndex switch { 0 => "", 1 => "PreDefined", 2 => "UserDefined", 3 => "CustomDefined", _ => throw new System.ArgumentException("填充类别无效。") };
        bool? solid = SolidIndex switch { 0 => null, 1 => true, 2 => false, _ => throw new System.ArgumentException("实心条件无效。") };
        // Leaf text is parsed only here, when the tree is built. The upper bound is parsed only
        // for Between.
        var value = SelectionValueParser.Parse(Field, Text, Operation, category, solid);
        return new SelectionCondition(Field, Operation, value, HasUpper ? SelectionValueParser.Parse(Field, Upper) : null, true);
    }

    internal static SelectionConditionNode From(SelectionExpression expression, System.Action changed) {
        if (expression is SelectionGroup group) {
            // The object initializers write backing fields directly, so restoring state raises no
            // notifications and skips the resets the Field setter does; only adding children fires
            // the callback.
            var node = new SelectionConditionNode(true, changed, group.Junction) { _enabled = group.Enabled };
            foreach (var child in group.Children)
                node.Children.Add(From(child, changed));
            return node;
        }
        var condition = (SelectionCondition)expression;
        return new SelectionConditionNode(false, changed, SelectionJunction.And) {
            _enabled = condition.Enabled, _field = condition.Field, _operation = condition.Operator,
            _text = condition.Value.Kind == SelectionValueKind.Number
                ? condition.Value.Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                : condition.Value.Text, _upper = condition.Upper?.Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            _category = condition.Value.Category switch { "PreDefined" => 1, "UserDefined" => 2, "CustomDefined" => 3, _ => 0 },
            _solid = condition.Value.IsSolid == true ? 1 : condition.Value.IsSolid == false ? 2 : 0 };
    }

    private static string OperationLabel(SelectionOperator operation) => SelectionQueryEvaluator.OperatorLabel(operation);
    /// <summary>
    /// Announces the property, then Header, which depends on nearly every field, and then notifies
    /// the owner.
    /// </summary>
    private void Change(string name) {
        Notify(name);
        Notify(nameof(Header));
        _changed();
    }
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
