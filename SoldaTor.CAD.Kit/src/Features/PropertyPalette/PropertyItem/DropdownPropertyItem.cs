/*
 * Dropdown property whose value is a string picked from an options list. The options are copied at
 * construction and can be replaced later through InitOptions, which also makes the item editable
 * and restores the held value. SelectedValue accepts only empty strings or listed options. Merging
 * across entities marks the clone mixed unless every sub-value equals this one or every sub-value
 * is null.
 */
using SoldaTor.CAD.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// 下拉框属性
    /// </summary>
    public sealed class DropdownPropertyItem : EntityPropertyItem
    {
        public DropdownPropertyItem(
            string name,
            string value,
           IEnumerable<string> options,
            IConfigChanged context,
            PropertyValueType propertyValueType = PropertyValueType.Normal,
            bool isReadonly = false,
            string category = "其他",
            string description = null)
            : base(name, value, context, propertyValueType, category, description)
        {

            // The sequence is copied, so later changes to the caller's collection do not alter the
            // list; null gives an empty list.
            _options = options?.ToList() ?? new List<string>();
            IsReadonly = isReadonly;

        }

        public override PropertyUIType PropertyUIType => PropertyUIType.Dropdown;

        private IReadOnlyList<string> _options;

        /// <summary>
        /// 获取当前下拉框的可选项列表（PIN 名称集合）
        /// </summary>
        public IReadOnlyList<string> Options => _options;

        /// <summary>
        /// 获取或设置当前选中的值
        /// </summary>
        /// <value>
        /// 下拉框当前选中的 PIN 名称。当属性处于复合值状态时返回 <c>null</c>。
        /// </value>
        public string SelectedValue
        {
            get => ValueState == PropertyValueState.Mixed ? null : Value as string;
            set
            {
                // A value not in the options is ignored silently and Value stays as it was; null
                // or empty passes and clears the selection.
                if (string.IsNullOrEmpty(value) || _options.Contains(value))
                {
                    SetEditorValue(value);
                }
            }
        }

        /// <summary>
        /// Null options become an empty array, and the given list is stored without copying.
        /// Options is announced before Value is reassigned, so a bound list already holds the new
        /// entries when _oldValue is restored.
        /// </summary>
        internal void InitOptions(IReadOnlyList<string> pinMings)
        {
            _options = pinMings ?? Array.Empty<string>();
            OnPropertyChanged(nameof(Options));
            IsReadonly = false;
            Value = _oldValue;
        }

        /// <summary>
        /// 当前项值若与子项列表内的值都相等时返回相等值
        /// </summary>
        /// <param name="subItems"></param>
        /// <returns></returns>
        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            // A null sub-value never counts as equal here, even when this value is null; the
            // all-null check below covers that case.
            var isValueSame = subItems.All(p => p.Value?.Equals(this.Value) ?? false);
            var isAllNull = subItems.All(p => p.Value == null);

            // If every sub-value is null, the clone is not marked mixed, whatever this item's own
            // value is.
            bool isSame = isValueSame || isAllNull;

            // Options are passed on and copied again by the constructor, so the clone does not
            // share this item's list.
            var item = new DropdownPropertyItem(Name, Value as string, Options, _context, PropertyValueType, IsReadonly, Category, Description)
            {
                SubItems = subItems.ToList(),
            };
            if (!isSame)
            {
                item.MarkAsMultiValue();
            }
            return item;
        }
    }
}
