/*
 * Builds a palette entry that acts as a button rather than holding a value: it carries the
 * caption, a command and an optional command parameter, and passes a null value to the base item.
 * It opts out of change tracking, grouping and merging across several entities.
 */
using SoldaTor.CAD.Common;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// 点击行为属性项，用于类似“提取PID点位”的动作按钮
    /// </summary>
    public sealed class ActionPropertyItem : EntityPropertyItem
    {
        public ActionPropertyItem(
            string name,
            string actionText,
            ICommand command,
            IConfigChanged context,
            PropertyValueType propertyValueType = PropertyValueType.Normal,
            string category = "其他",
            string description = null,
            object commandParameter = null)
            : base(name, null, context, propertyValueType, category, description)
        {
            // Whitespace-only text is rejected along with null or empty, so the button always has
            // a visible caption.
            if (string.IsNullOrWhiteSpace(actionText))
            {
                throw new ArgumentException("动作按钮文字不能为空。", nameof(actionText));
            }

            ActionText = actionText;
            // A null command throws here, so a constructed item always has something to execute.
            Command = command ?? throw new ArgumentNullException(nameof(command));
            CommandParameter = commandParameter;
        }


        public string ActionText { get; }

        public ICommand Command { get; }

        public object CommandParameter { get; }

        public override string DisplayValue => ActionText;
        public override PropertyUIType PropertyUIType => PropertyUIType.Action;

        public override bool AllowGroup => false;

        /// <summary>
        /// The sender is ignored; IsChanged is cleared and false returned every time, so this item
        /// never counts as an edited property.
        /// </summary>
        public override bool NotifyIsChanged(IConfigChanged sender = null)
        {
            IsChanged = false;
            return false;
        }

        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            // No merged item is produced; callers combining items from several entities get null
            // for an action.
            return null;
        }
    }
}
