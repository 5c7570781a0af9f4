/*
 * Rejects a model element by matching its definition's category and major code, plus a use-type
 * value, against configured options. Options are tried in order, and the first one that matches
 * clears the element's mesh list and returns Abort. Within one option every item must match, so
 * items combine with AND and options combine with OR. EleFilterOption and EleFilterOptionItem hold
 * those rules and are built up through chained Add methods.
 */
#nullable disable
using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Runtime {

    /// <summary>
    /// 过滤器规则对象
    /// </summary>
    public class ElementFilterRuler {
        List<EleFilterOption> _eleFilterOptions;//规则项

        public ElementFilterRuler(params EleFilterOption[] eleFilterOptions) {
            _eleFilterOptions = eleFilterOptions.ToList();
        }

        public ElementFilterRuler AddFilterOptions(params EleFilterOption[] eleFilterOptions) {
            _eleFilterOptions.AddRange(eleFilterOptions);

            return this;
        }


        /// <summary>
        /// Example: options [{Category Is X}, {MajorCode Isnt A}] applied to an element with
        /// category Y and major B: the first option fails, the second matches, so the meshes are
        /// cleared.
        /// </summary>
        public MeshFilterRtn Filter(ModelNode ele, ListEx<Mesh> validMesh) {
            for (var fIdx = 0; fIdx < _eleFilterOptions.Count; fIdx++) {
                var filterOption = _eleFilterOptions[fIdx];
                if (IsFilter(ele, filterOption)) {
                    validMesh.Clear();
                    return MeshFilterRtn.Abort;
                }
            }

            return MeshFilterRtn.Continue;
        }

        /// <summary>
        /// The element's DocObj must be an IComponentInstance, otherwise the as cast yields null
        /// and reading Definition throws. An option with no items leaves booleanFilter true, so it
        /// matches every element.
        /// </summary>
        private static bool IsFilter(ModelNode ele, EleFilterOption filterOption) {
            var eleDef = (ele.DocObj as IComponentInstance).Definition;
            var category = eleDef.CategoryName;
            var major = eleDef.Major;
            var useType = string.Empty;
            var booleanFilter = true;

            for (var itemIdx = 0; itemIdx < filterOption.OptionItems.Count; itemIdx++) {
                var filterItem = filterOption.OptionItems[itemIdx];

                // Any Prop other than MajorCode or UseType reads the category name.
                var elePropVal = filterItem.Prop switch {
                    OptionItmeProp.MajorCode => major,
                    OptionItmeProp.UseType => useType,
                    _ => category
                };
                var itemPropVal = filterItem.PropVal;

                // The first failing item ends the loop, and the option then counts as not matched.
                if (!ElementFilterRuler.Match(elePropVal, itemPropVal, filterItem.Mode)) {
                    booleanFilter = false;
                    break;
                }
            }

            return booleanFilter;
        }

        /// <summary>
        /// Uses string ==, which is ordinal and case-sensitive; every mode other than Is is treated
        /// as not-equal.
        /// </summary>
        public static bool Match(string eleVal, string optionVal, OptionItemMode filterMode) {
            if (filterMode == OptionItemMode.Is) {
                return eleVal == optionVal;
            } else {
                return eleVal != optionVal;
            }
        }
    }


    public class EleFilterOption {

        public List<EleFilterOptionItem> OptionItems { get; private set; }

        public EleFilterOption() {
            OptionItems = new List<EleFilterOptionItem>();
        }

        public EleFilterOption AddOptionItems(params EleFilterOptionItem[] items) {
            OptionItems.AddRange(items);

            return this;
        }

        public EleFilterOption AddOptionItem(OptionItmeProp prop, OptionItemMode mode, string PropVal) {
            var itm = new EleFilterOptionItem() {
                Prop = prop,
                Mode = mode,
                PropVal = PropVal
            };
            OptionItems.Add(itm);
            return this;
        }

    }

    public class EleFilterOptionItem {
        public OptionItmeProp Prop { get; set; }
        public OptionItemMode Mode { get; set; }
        public string PropVal { get; set; }
    }
}
