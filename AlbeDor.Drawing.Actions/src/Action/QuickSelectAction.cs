/*
 * Runs a quick-select command: it filters the elements of the model space or the current selection
 * by object type and, optionally, by comparing one property with a value, then changes the
 * document selection. ExecCreate refuses an empty model space, then starts the action and opens a
 * window that is given this action. Only when that dialog returns OK with Criteria set does
 * ExecQuickSelect run, and EndAction follows either way. GetObjectTypeOptions, GetPropertyOptions
 * and TryValidateCriteria build their lists and checks from the same scope and type rules that
 * ExecQuickSelect later applies. Each property is given a value kind (Color, Number, Boolean or
 * Text), and that kind picks the matcher used to compare it.
 */
namespace AlbeDor.Drawing.Actions.Action {
    using AlbeDor.Core;
    using AlbeDor.Drawing.Actions;
    using AlbeDor.Drawing.Actions.Action;
    using AlbeDor.Runtime;
    using AlbeDor.Runtime.Interface;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;

    public class QuickSelectAction : ViewPortRtAction {
        /// <summary>
        /// Display name of the option that stands for every object type;
        /// QuickSelectObjectTypeOption.All is built with it.
        /// </summary>
        public const string AllObjectsDisplayName = "所有图元";

        #region Private Fields
        /// <summary>
        /// Set from docRt in the constructor; its model space supplies the elements for every scope
        /// other than CurrentSelection, and ExecCreate checks it for emptiness.
        /// </summary>
        public LcDocument lcDocument;
        /// <summary>
        /// Seven color names, matched ignoring case under the current culture, mapped to the
        /// indexed numbers 1 to 7. TryGetColorSortKey puts any color found here in the indexed band
        /// of the sort order.
        /// </summary>
        private static readonly Dictionary<string, int> IndexedColorNumbers = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase) {
            { "红", 1 },
            { "黄", 2 },
            { "绿", 3 },
            { "青", 4 },
            { "蓝", 5 },
            { "洋红", 6 },
            { "白", 7 }
        };

        /// <summary>
        /// Ordering key used only for Greater and Less color comparisons. Layer is compared first
        /// and Value only breaks ties, so any key in a lower layer sorts before every key in a
        /// higher one. The layers are 0 ByLayer, 1 ByBlock, 2 parsed integer and 3 indexed name.
        /// Example: (2, 255) is less than (3, 1).
        /// </summary>
        private readonly struct ColorSortKey : IComparable<ColorSortKey> {
            public ColorSortKey(int layer, ulong value) {
                Layer = layer;
                Value = value;
            }

            private int Layer { get; }
            private ulong Value { get; }

            public int CompareTo(ColorSortKey other) {
                var layerCompare = Layer.CompareTo(other.Layer);
                return layerCompare != 0 ? layerCompare : Value.CompareTo(other.Value);
            }
        }
        #endregion //Private Fields

        #region Properties
        public QuickSelectCriteria Criteria { get; set; }

        /// <summary>
        /// True when docRt.Action has at least one selected element.
        /// </summary>
        public bool HasCurrentSelection => docRt.Action.SelectedElements.Count > 0;
        #endregion //Properties

        #region Constructors
        public QuickSelectAction(IDocumentEditor docEditor) : base(docEditor) {
            lcDocument = docRt.Document;
        }
        #endregion //Constructors

        #region Public Methods
        /// <summary>
        /// The empty-model-space check comes before StartAction, so a warning is shown and no
        /// action is started. After StartAction, EndAction runs whether the dialog was accepted or
        /// not.
        /// </summary>
        public void ExecCreate(string[] args) {
            if (lcDocument.ModelSpace.Elements.Count == 0) {
                AppRuntime.UISystem.ShowMessageBox("当前图形中没有任何对象", "快速选择-未找到对象", LcMessageBoxButtons.OK, LcMessageBoxIcon.Warning);
                return;
            }

            currExcuteName = "QuickSelect";
            StartAction();
            var window = (IQuickSelectWindow)AppRuntime.UISystem.CreateWindow("QuickSelectWindow", this);
            if (AppRuntime.UISystem.ShowDialog(window) == LcDialogResult.OK && Criteria != null) {
                ExecQuickSelect(Criteria);
            }
            EndAction();
        }

        /// <summary>
        /// Elements with a null Type are skipped, and the rest are grouped by display name and
        /// sorted by it. Each group is represented by the Type of its first element. The All option
        /// is put first only when there are at least two groups: one type gives a single entry, and
        /// no typed elements give an empty list.
        /// </summary>
        public IReadOnlyList<QuickSelectObjectTypeOption> GetObjectTypeOptions(QuickSelectApplyScope scope) {
            var options = GetScopeElements(scope)
                .Where(ele => ele?.Type != null)
                .GroupBy(ele => ele.Type.DispalyName)
                .OrderBy(group => group.Key)
                .Select(group => new QuickSelectObjectTypeOption(group.Key, group.First().Type))
                .ToList();

            if (options.Count > 1) {
                options.Insert(0, QuickSelectObjectTypeOption.All);
            }

            return options;
        }

        /// <summary>
        /// Shared observers come first and type-specific ones are added after them. Because
        /// grouping by DisplayName keeps the first observer, a shared observer wins over a
        /// type-specific one with the same display name. Type-specific observers are added only for
        /// a concrete type whose element action implements IPropertyObserver. Observers with a
        /// blank display name or no getter are dropped.
        /// </summary>
        public IReadOnlyList<QuickSelectPropertyDescriptor> GetPropertyOptions(QuickSelectApplyScope scope, QuickSelectObjectTypeOption objectType) {
            var candidates = GetTypedElements(scope, objectType);
            var observers = PropertyAction.GetSharedPropertyObservers(docRt.Action).ToList();
            if (!objectType.IsAll && objectType.ElementType != null &&
                LcDocument.ElementActions.TryGetValue(objectType.ElementType, out var actionObj) &&
                actionObj is IPropertyObserver observerProvider) {
                observers.AddRange(observerProvider.GetPropertyObservers(objectType.ElementType));
            }

            return observers
                .Where(observer => observer != null && !string.IsNullOrWhiteSpace(observer.DisplayName) && observer.Getter != null)
                .GroupBy(observer => observer.DisplayName)
                .Select(group => CreateDescriptor(group.First(), candidates))
                .ToList();
        }

        /// <summary>
        /// Checks run in order and report the first failure, leaving message empty on success. The
        /// All operator skips the property and value checks. A Number value may use the current or
        /// the invariant culture. For example, "1.5" fails under a culture whose decimal separator
        /// is a comma, but the invariant parse then accepts it.
        /// </summary>
        public bool TryValidateCriteria(QuickSelectCriteria criteria, out string message) {
            message = string.Empty;
            if (criteria == null) {
                message = "快速选择条件无效。";
                return false;
            }

            if (criteria.ObjectType == null) {
                message = "请选择对象类型。";
                return false;
            }

            if (criteria.Operator == QuickSelectOperator.All) {
                return true;
            }

            if (criteria.Property == null) {
                message = "请选择特性。";
                return false;
            }

            if (string.IsNullOrWhiteSpace(criteria.Value)) {
                message = "请输入或选择要比较的值。";
                return false;
            }

            if (criteria.Property.ValueKind == QuickSelectValueKind.Number && !TryParseDouble(criteria.Value, out _)) {
                message = "请输入有效的数值。";
                return false;
            }

            return true;
        }
        #endregion //Public Methods

        #region Private Methods

        /// <summary>
        /// Validation is repeated here because Criteria comes back from the dialog, and an invalid
        /// one ends with a warning and no change to the selection.
        /// </summary>
        private void ExecQuickSelect(QuickSelectCriteria criteria) {
            if (!TryValidateCriteria(criteria, out var validationMessage)) {
                AppRuntime.UISystem.ShowMessageBox(validationMessage, "快速选择", LcMessageBoxButtons.OK, LcMessageBoxIcon.Warning);
                return;
            }

            var typedElements = GetTypedElements(criteria.Scope, criteria.ObjectType);
            // Captured before any clearing, so that appending can still add back the earlier
            // selection.
            var selectedBefore = docRt.Action.SelectedElements.ToList();
            // The All operator takes every typed element without reading any property.
            var matched = criteria.Operator == QuickSelectOperator.All
                ? typedElements.ToList()
                : typedElements.Where(ele => MatchesCriteria(ele, criteria)).ToList();

            // Exclude mode selects the typed elements that did not match. Elements outside the
            // chosen type are never selected in either mode.
            var hits = criteria.ApplyMode == QuickSelectApplyMode.Include
                ? matched
                : typedElements.Except(matched).ToList();

            // When appending, the earlier selection comes first and duplicates are removed.
            // Example: selected {A, B} plus hits {B, C} gives {A, B, C}.
            hits = criteria.AppendToCurrentSelection
                ? selectedBefore.Concat(hits).Distinct().ToList()
                : hits.Distinct().ToList();

            // Clearing waits until hits are computed, because the CurrentSelection scope reads the
            // very selection that this call clears.
            if (!criteria.AppendToCurrentSelection) {
                docRt.Action.ClearSelects();
            }

            docRt.Action.SelectElements(docEditor, hits);
        }

        /// <summary>
        /// CurrentSelection returns a new list holding the selected elements; any other scope
        /// returns all model-space elements.
        /// </summary>
        private List<LcElement> GetScopeElements(QuickSelectApplyScope scope) {
            if (scope == QuickSelectApplyScope.CurrentSelection) {
                return docRt.Action.SelectedElements.ToList();
            }

            return lcDocument.ModelSpace.Elements.ToList();
        }

        /// <summary>
        /// A null option, the All option or a null ElementType leaves the scope unfiltered.
        /// Otherwise an element is kept only if its Type equals the option's type, and null
        /// elements drop out.
        /// </summary>
        private List<LcElement> GetTypedElements(QuickSelectApplyScope scope, QuickSelectObjectTypeOption objectType) {
            var candidates = GetScopeElements(scope);
            if (objectType == null || objectType.IsAll || objectType.ElementType == null) {
                return candidates;
            }

            return candidates.Where(ele => ele?.Type == objectType.ElementType).ToList();
        }

        /// <summary>
        /// Name falls back to DisplayName when the observer has none, so the descriptor always has
        /// a name whenever the observer has a display name.
        /// </summary>
        private static QuickSelectPropertyDescriptor CreateDescriptor(PropertyObserver observer, IReadOnlyList<LcElement> candidates) {
            var valueKind = GetValueKind(observer, candidates);
            var options = GetValueOptions(observer, candidates, valueKind);
            return new QuickSelectPropertyDescriptor(
                observer.Name ?? observer.DisplayName,
                observer.DisplayName,
                observer.CategoryDisplayName,
                valueKind,
                observer.Getter,
                options);
        }

        /// <summary>
        /// The first rule that fits decides the kind. A color name or display name comes first,
        /// then the declared PropType. After that the first non-null value among at most 20
        /// candidates is checked: bool gives Boolean, a numeric type gives Number, and anything
        /// else stops the loop. If every sampled value is null, or any other type is found, the
        /// result is Text.
        /// </summary>
        private static QuickSelectValueKind GetValueKind(PropertyObserver observer, IReadOnlyList<LcElement> candidates) {
            if (IsColorProperty(observer)) {
                return QuickSelectValueKind.Color;
            }

            if (observer.PropType == PropertyType.Double || observer.PropType == PropertyType.Int) {
                return QuickSelectValueKind.Number;
            }

            if (observer.PropType == PropertyType.Bool) {
                return QuickSelectValueKind.Boolean;
            }

            foreach (var element in candidates.Take(20)) {
                var value = GetPropertyValue(observer, element);
                if (value == null) {
                    continue;
                }

                var type = value.GetType();
                if (type == typeof(bool)) {
                    return QuickSelectValueKind.Boolean;
                }

                if (IsNumericType(type)) {
                    return QuickSelectValueKind.Number;
                }

                break;
            }

            return QuickSelectValueKind.Text;
        }

        /// <summary>
        /// Boolean kinds get the fixed options True and False. Otherwise Source is called with null
        /// and any exception it throws is ignored. Only if that yields nothing are the candidates'
        /// own values collected. Blank values are then removed, the rest are deduplicated ignoring
        /// case and sorted. Example: "A", "a", "b" becomes "A", "b".
        /// </summary>
        private static List<string> GetValueOptions(PropertyObserver observer, IReadOnlyList<LcElement> candidates, QuickSelectValueKind valueKind) {
            if (valueKind == QuickSelectValueKind.Boolean) {
                return new List<string> { "True", "False" };
            }

            var values = new List<string>();
            if (observer.Source != null) {
                try {
                    AddValues(values, observer.Source(null));
                } catch {
                }
            }

            if (values.Count == 0) {
                foreach (var element in candidates) {
                    AddValues(values, GetPropertyValue(observer, element));
                }
            }

            return values
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value)
                .ToList();
        }

        /// <summary>
        /// The string test comes before the IEnumerable test so that a string is added whole and
        /// not split into characters. Null items inside a collection are skipped.
        /// </summary>
        private static void AddValues(List<string> values, object value) {
            if (value == null) {
                return;
            }

            if (value is string text) {
                values.Add(text);
            } else if (value is System.Collections.IEnumerable enumerable) {
                foreach (var item in enumerable) {
                    if (item != null) {
                        values.Add(Convert.ToString(item, CultureInfo.CurrentCulture));
                    }
                }
            } else {
                values.Add(Convert.ToString(value, CultureInfo.CurrentCulture));
            }
        }

        /// <summary>
        /// A getter that throws counts as a missing value, which MatchesCriteria treats the same as
        /// null.
        /// </summary>
        private static object GetPropertyValue(PropertyObserver observer, LcElement element) {
            try {
                return observer.Getter(element);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// A missing value matches only NotEqual. So with Include and NotEqual, elements that lack
        /// the property are selected, and with Include and Equal they are not.
        /// </summary>
        private static bool MatchesCriteria(LcElement element, QuickSelectCriteria criteria) {
            var value = GetPropertyValue(criteria.Property.Observer, element);
            if (value == null) {
                return criteria.Operator == QuickSelectOperator.NotEqual;
            }

            switch (criteria.Property.ValueKind) {
                case QuickSelectValueKind.Number:
                    return MatchesNumber(value, criteria.Value, criteria.Operator);
                case QuickSelectValueKind.Color:
                    return MatchesColor(value, criteria.Value, criteria.Operator);
                case QuickSelectValueKind.Boolean:
                    return MatchesBoolean(value, criteria.Value, criteria.Operator);
                default:
                    return MatchesText(Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty, criteria.Value, criteria.Operator);
            }
        }

        /// <summary>
        /// The actual value goes to text under the current culture and is then parsed back, so any
        /// numeric type compares as a double. Text that cannot be parsed on either side gives
        /// false, as does any operator outside the four handled here.
        /// </summary>
        private static bool MatchesNumber(object value, string expectedText, QuickSelectOperator op) {
            var actualText = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (!TryParseDouble(actualText, out var actual) || !TryParseDouble(expectedText, out var expected)) {
                return false;
            }

            switch (op) {
                case QuickSelectOperator.Equal:
                    return actual == expected;
                case QuickSelectOperator.NotEqual:
                    return actual != expected;
                case QuickSelectOperator.Greater:
                    return actual > expected;
                case QuickSelectOperator.Less:
                    return actual < expected;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Both sides go through bool.TryParse. Only Equal and NotEqual can match, so Greater and
        /// Less never select a boolean property.
        /// </summary>
        private static bool MatchesBoolean(object value, string expectedText, QuickSelectOperator op) {
            if (!bool.TryParse(Convert.ToString(value, CultureInfo.CurrentCulture), out var actual) ||
                !bool.TryParse(expectedText, out var expected)) {
                return false;
            }

            switch (op) {
                case QuickSelectOperator.Equal:
                    return actual == expected;
                case QuickSelectOperator.NotEqual:
                    return actual != expected;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The comparison ignores case under the current culture; Greater and Less never match
        /// text.
        /// </summary>
        private static bool MatchesText(string actual, string expected, QuickSelectOperator op) {
            switch (op) {
                case QuickSelectOperator.Equal:
                    return string.Equals(actual, expected, StringComparison.CurrentCultureIgnoreCase);
                case QuickSelectOperator.NotEqual:
                    return !string.Equals(actual, expected, StringComparison.CurrentCultureIgnoreCase);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Equal and NotEqual compare the raw text, ignoring case, without resolving names to
        /// numbers. Only Greater and Less use sort keys, and text that cannot be turned into a key
        /// gives false. Example: "ByBlock" Greater "ByLayer" is true because layer 1 is above layer
        /// 0.
        /// </summary>
        private static bool MatchesColor(object value, string expectedText, QuickSelectOperator op) {
            var actualText = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
            if (op == QuickSelectOperator.Equal) {
                return string.Equals(actualText, expectedText, StringComparison.CurrentCultureIgnoreCase);
            }

            if (op == QuickSelectOperator.NotEqual) {
                return !string.Equals(actualText, expectedText, StringComparison.CurrentCultureIgnoreCase);
            }

            if (!TryGetColorSortKey(actualText, out var actualColor) ||
                !TryGetColorSortKey(expectedText, out var expectedColor)) {
                return false;
            }

            switch (op) {
                case QuickSelectOperator.Greater:
                    return actualColor.CompareTo(expectedColor) > 0;
                case QuickSelectOperator.Less:
                    return actualColor.CompareTo(expectedColor) < 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A property counts as a color when its Name contains "Color" in any case, or its
        /// DisplayName contains the display-name color keyword.
        /// </summary>
        private static bool IsColorProperty(PropertyObserver observer) {
            return (!string.IsNullOrWhiteSpace(observer.Name) && observer.Name.IndexOf("Color", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (!string.IsNullOrWhiteSpace(observer.DisplayName) && observer.DisplayName.IndexOf("颜色", StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// Tries in order: ByLayer, ByBlock, a name in IndexedColorNumbers, a text that
        /// ValueFrom.ColorList gives for one of those names, and then a ColorList entry for the
        /// text itself. That last case resolves its mapped text again, but only when the mapped
        /// text differs, so an entry that maps to itself does not recurse. Plain integers and hex
        /// values come last, in layer 2.
        /// </summary>
        private static bool TryGetColorSortKey(string colorText, out ColorSortKey key) {
            key = default;
            if (string.IsNullOrWhiteSpace(colorText)) {
                return false;
            }

            var text = colorText.Trim();
            if (text.Equals("ByLayer", StringComparison.CurrentCultureIgnoreCase)) {
                key = new ColorSortKey(0, 0);
                return true;
            }

            if (text.Equals("ByBlock", StringComparison.CurrentCultureIgnoreCase)) {
                key = new ColorSortKey(1, 0);
                return true;
            }

            if (IndexedColorNumbers.TryGetValue(text, out var number)) {
                key = new ColorSortKey(3, (ulong)number);
                return true;
            }

            foreach (var indexedColor in IndexedColorNumbers) {
                if (ValueFrom.ColorList.TryGetValue(indexedColor.Key, out var indexedText) &&
                    text.Equals(indexedText, StringComparison.CurrentCultureIgnoreCase)) {
                    key = new ColorSortKey(3, (ulong)indexedColor.Value);
                    return true;
                }
            }

            if (ValueFrom.ColorList.TryGetValue(text, out var indexedColorText) &&
                !text.Equals(indexedColorText, StringComparison.CurrentCultureIgnoreCase)) {
                return TryGetColorSortKey(indexedColorText, out key);
            }

            if (TryParseColorInteger(text, out var colorValue)) {
                key = new ColorSortKey(2, colorValue);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A "0x" or "#" prefix means hexadecimal, parsed with the invariant culture. Example:
        /// "#FF" gives 255 and "0x1A" gives 26. Anything else is parsed as a decimal integer, first
        /// under the current culture and then under the invariant one. Because the result is ulong,
        /// a negative number fails.
        /// </summary>
        private static bool TryParseColorInteger(string text, out ulong value) {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }

            var normalized = text.Trim();
            if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                return ulong.TryParse(normalized.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            }

            if (normalized.StartsWith("#", StringComparison.Ordinal)) {
                return ulong.TryParse(normalized.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            }

            return ulong.TryParse(normalized, NumberStyles.Integer, CultureInfo.CurrentCulture, out value) ||
                   ulong.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The current culture is tried first, and the invariant culture is used only if that parse
        /// fails.
        /// </summary>
        private static bool TryParseDouble(string text, out double value) {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Only these seven types, or a Nullable of one of them, count as numeric. Other integer
        /// types such as uint fall through, and GetValueKind then picks Text.
        /// </summary>
        private static bool IsNumericType(Type type) {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(byte) ||
                   type == typeof(short) ||
                   type == typeof(int) ||
                   type == typeof(long) ||
                   type == typeof(float) ||
                   type == typeof(double) ||
                   type == typeof(decimal);
        }
        #endregion //Private Methods
    }

    /// <summary>
    /// Built outside this class and read by ExecQuickSelect. Value starts empty, so it fails
    /// validation unless Operator is All.
    /// </summary>
    public class QuickSelectCriteria {
        public QuickSelectApplyScope Scope { get; set; }
        public QuickSelectObjectTypeOption ObjectType { get; set; }
        public QuickSelectPropertyDescriptor Property { get; set; }
        public QuickSelectOperator Operator { get; set; }
        public string Value { get; set; } = string.Empty;
        public QuickSelectApplyMode ApplyMode { get; set; }
        public bool AppendToCurrentSelection { get; set; }
    }

    public class QuickSelectObjectTypeOption {
        public QuickSelectObjectTypeOption(string displayName, ElementType elementType) {
            DisplayName = displayName;
            ElementType = elementType;
        }

        public string DisplayName { get; }
        public ElementType ElementType { get; }
        /// <summary>
        /// Any option built with a null ElementType behaves as All, not only the shared All
        /// instance.
        /// </summary>
        public bool IsAll => ElementType == null;

        public override string ToString() {
            return DisplayName;
        }

        /// <summary>
        /// A single shared instance, which GetObjectTypeOptions inserts at the top of the list.
        /// </summary>
        public static QuickSelectObjectTypeOption All { get; } = new QuickSelectObjectTypeOption(QuickSelectAction.AllObjectsDisplayName, null);
    }

    public class QuickSelectPropertyDescriptor {
        /// <summary>
        /// A null valueOptions becomes an empty array. Observer is rebuilt from the descriptor's
        /// own name, display name, category and getter, and MatchesCriteria reads element values
        /// through it.
        /// </summary>
        public QuickSelectPropertyDescriptor(string name, string displayName, string categoryDisplayName, QuickSelectValueKind valueKind, Func<LcElement, object> getter, IReadOnlyList<string> valueOptions) {
            Name = name;
            DisplayName = displayName;
            CategoryDisplayName = categoryDisplayName;
            ValueKind = valueKind;
            Getter = getter;
            ValueOptions = valueOptions ?? Array.Empty<string>();
            Observer = new PropertyObserver {
                Name = name,
                DisplayName = displayName,
                CategoryDisplayName = categoryDisplayName,
                Getter = getter
            };
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string CategoryDisplayName { get; }
        public QuickSelectValueKind ValueKind { get; }
        public Func<LcElement, object> Getter { get; }
        public IReadOnlyList<string> ValueOptions { get; }
        public PropertyObserver Observer { get; }

        public override string ToString() {
            return DisplayName;
        }
    }

    public static class QuickSelectEnumExtensions {
        /// <summary>
        /// Reads the DescriptionAttribute on the enum member whose name equals value.ToString(). If
        /// there is no such member or attribute, the plain name is returned, so undefined or
        /// combined values show as ToString.
        /// </summary>
        public static string GetQuickSelectDescription(this Enum value) {
            var member = value.GetType().GetMember(value.ToString()).FirstOrDefault();
            var attr = member?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return attr?.Description ?? value.ToString();
        }
    }
}
