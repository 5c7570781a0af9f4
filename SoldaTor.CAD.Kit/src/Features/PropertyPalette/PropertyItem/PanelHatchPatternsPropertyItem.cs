/*
 * Drives a dropdown of hatch patterns: it keeps the option list, tracks the selected option and,
 * when the selection has differing values, builds a short summary of the names. The constructor
 * and InitPatterns both go through ApplyPatterns. ApplyPatterns rebuilds the list and picks the
 * option whose name matches _oldValue, or inserts a made-up option for that name at the front.
 * While ApplyPatterns runs, _isInitializingPatterns stops SelectedPattern assignments from
 * reaching SetEditorValue. Names are compared after normalizing: trimmed, a trailing ".bmp"
 * removed, case ignored, and blank read as "无".
 */
using SoldaTor.CAD.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    public sealed class PanelHatchPatternsPropertyItem : EntityPropertyItem
    {
        /// <summary>
        /// At most this many distinct names are shown in the mixed summary; one more is fetched
        /// only to tell whether the ellipsis is needed.
        /// </summary>
        private const int MixedPatternNameLimit = 3;
        private PatternNameWithScaleConfig _selectedPattern;
        private bool _isInitializingPatterns;

        public PanelHatchPatternsPropertyItem(
            string name,
            object value,
            IReadOnlyList<PatternNameWithScaleConfig> patterns,
            IConfigChanged context,
            PropertyValueType propertyValueType = PropertyValueType.Normal,
            string category = "其他",
            string description = null)
            : base(name, value, context, propertyValueType, category, description)
        {
            // Patterns starts as an empty array, so it is not null before ApplyPatterns assigns
            // it.
            Patterns = Array.Empty<PatternNameWithScaleConfig>();
            // patterns must not be null here, because ApplyPatterns calls ToList on it;
            // InitPatterns swaps null for an empty array instead.
            ApplyPatterns(patterns);
        }

        public override PropertyUIType PropertyUIType => PropertyUIType.HatchPatternsDropdown;

        public IReadOnlyList<PatternNameWithScaleConfig> Patterns { get; private set; }

        public override string DisplayValue
        {
            get
            {
                if (ValueState != PropertyValueState.Mixed)
                {
                    return base.DisplayValue;
                }

                // Example: sub-item values "ANSI31.bmp", "ansi31", "", "GRAVEL", "BRICK" normalize
                // to four distinct names (ANSI31, 无, GRAVEL, BRICK), so the result is "多种值：" plus
                // the first three and "…".
                var names = (SubItems ?? new List<EntityPropertyItem>())
                    .Select(item => NormalizePatternName(item.Value?.ToString()))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(MixedPatternNameLimit + 1)
                    .ToList();
                // The list is empty only when SubItems is null or has no items.
                if (names.Count == 0)
                {
                    return "多种值";
                }

                var suffix = names.Count > MixedPatternNameLimit ? "…" : string.Empty;
                return "多种值：" + string.Join("、", names.Take(MixedPatternNameLimit)) + suffix;
            }
        }

        public PatternNameWithScaleConfig SelectedPattern
        {
            get
            {
                // Hides the stored selection while values are mixed, so the dropdown shows no
                // single pattern.
                return ValueState == PropertyValueState.Mixed ? null : _selectedPattern;
            }
            set
            {
                var changed = SetProperty(ref _selectedPattern, value);
                // While values are mixed, choosing the same option still reaches SetEditorValue;
                // otherwise an unchanged value or a change made during ApplyPatterns stops here.
                if (_isInitializingPatterns || (!changed && !IsMixed))
                {
                    return;
                }

                // Clearing the selection passes a null name on.
                SetEditorValue(_selectedPattern?.Name);
            }
        }

        internal void InitPatterns(IReadOnlyList<PatternNameWithScaleConfig> hatchPatterns)
        {
            ApplyPatterns(hatchPatterns ?? Array.Empty<PatternNameWithScaleConfig>());
            // Editing is unlocked only after a pattern list has been supplied.
            IsReadonly = false;
        }

        private void ApplyPatterns(IReadOnlyList<PatternNameWithScaleConfig> hatchPatterns)
        {
            _isInitializingPatterns = true;
            try
            {
                var patterns = hatchPatterns.ToList();
                PatternNameWithScaleConfig selected = null;
                // In the mixed state no option is matched, so the selection stays null.
                if (ValueState != PropertyValueState.Mixed)
                {
                    var currentName = _oldValue?.ToString();
                    selected = patterns.FirstOrDefault(pattern => PatternNamesEqual(pattern.Name, currentName));
                    // If no option matches, the current name is kept visible as an extra first
                    // option. For a null current value this is "无.bmp". An empty list gets no
                    // extra option and no selection.
                    if (selected == null && patterns.Count > 0)
                    {
                        selected = CreateCurrentPatternOption(currentName);
                        patterns.Insert(0, selected);
                    }
                }

                // The list is published before the selection, so the selected object is already in
                // the list announced to listeners.
                Patterns = patterns;
                OnPropertyChanged(nameof(Patterns));
                // The field is written directly rather than through the setter, so selecting here
                // never calls SetEditorValue.
                _selectedPattern = selected;
                OnPropertyChanged(nameof(SelectedPattern));
            }
            finally
            {
                // The flag is cleared even if building the list throws, so later user selections
                // are not silently ignored.
                _isInitializingPatterns = false;
            }
        }

        private static bool PatternNamesEqual(string left, string right)
        {
            return string.Equals(
                NormalizePatternName(left),
                NormalizePatternName(right),
                StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizePatternName(string patternName)
        {
            if (string.IsNullOrWhiteSpace(patternName))
            {
                return "无";
            }

            // Example: " Brick.BMP " trims to "Brick.BMP" and loses the case-insensitive ".bmp"
            // suffix, giving "Brick".
            var value = (patternName ?? string.Empty).Trim();
            const string bmpExtension = ".bmp";
            return value.EndsWith(bmpExtension, StringComparison.OrdinalIgnoreCase)
                ? value.Substring(0, value.Length - bmpExtension.Length)
                : value;
        }

        private static PatternNameWithScaleConfig CreateCurrentPatternOption(string patternName)
        {
            var normalized = NormalizePatternName(patternName);
            // Rebuilds a predefined-type option from the normalized name, so "Brick" becomes
            // PatternName "Brick.bmp".
            return new PatternNameWithScaleConfig
            {
                HatchPatternType = "kPreDefined",
                PatternName = normalized + ".bmp"
            };
        }

        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            // Uses the same normalized comparison as matching, so "Brick.bmp" and "brick" count as
            // equal; an empty subItems list counts as all equal.
            var sameValues = subItems.All(p => PatternNamesEqual(p.Value?.ToString(), Value?.ToString()));
            // The clone's constructor runs ApplyPatterns before MarkAsMultiValue, so it picks its
            // selection as if the value were single.
            var baseItem = new PanelHatchPatternsPropertyItem(Name, Value, Patterns, _context, PropertyValueType,
                Category, Description)
            {
                IsReadonly = IsReadonly,
                SubItems = subItems.ToList()
            };
            if (!sameValues)
            {
                baseItem.MarkAsMultiValue();
                // SelectedPattern is announced again so listeners read the getter, which depends
                // on ValueState, after MarkAsMultiValue has run.
                baseItem.OnPropertyChanged(nameof(SelectedPattern));
            }

            return baseItem;
        }
    }
}
