using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.CAD.Common;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// One row of the property palette: a named value of an entity, the value it had when loaded,
    /// and whether the user changed it. Edits notify the owning context.
    /// </summary>
    public abstract class EntityPropertyItem : ObservableObject, IConfigChanged
    {
        protected IConfigChanged _context;
        protected object _oldValue;
        private PropertyValueState _oldValueState;
        private object _value;
        private PropertyValueState _valueState;
        private bool _isReadonly;
        private bool _isChanged;
        private string _errorMessage;
        private bool _hasValidationError;

        protected EntityPropertyItem(
            string name,
            object value,
            IConfigChanged context,
            PropertyValueType propertyValueType = PropertyValueType.Normal,
            string category = "其他",
            string description = null)
        {
            Name = name;
            _value = value;
            _oldValue = value;
            _context = context;
            PropertyValueType = propertyValueType;
            Category = category;
            Description = description;
        }

        public string Name { get; }
        public string Category { get; }
        public string Description { get; }
        public PropertyValueType PropertyValueType { get; }

        public abstract PropertyUIType PropertyUIType { get; }

        /// <summary>False for rows that must stay alone when several entities are shown together.</summary>
        public virtual bool AllowGroup => true;

        public object Value
        {
            get => _value;
            set
            {
                if (SetProperty(ref _value, value))
                    OnPropertyChanged(nameof(DisplayValue));
            }
        }

        public PropertyValueState ValueState
        {
            get => _valueState;
            protected set
            {
                if (SetProperty(ref _valueState, value))
                    OnPropertyChanged(nameof(DisplayValue));
            }
        }

        public bool IsMixed => ValueState == PropertyValueState.Mixed;

        public virtual string DisplayValue => ValueState == PropertyValueState.Mixed ? "多种值" : Value?.ToString() ?? string.Empty;

        public bool IsReadonly
        {
            get => _isReadonly;
            set => SetProperty(ref _isReadonly, value);
        }

        public bool IsChanged
        {
            get => _isChanged;
            protected set => SetProperty(ref _isChanged, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public bool HasValidationError
        {
            get => _hasValidationError;
            set => SetProperty(ref _hasValidationError, value);
        }

        /// <summary>Free data a context hangs on the row, e.g. the nested context it edits.</summary>
        public object TagData { get; set; }

        /// <summary>The rows of the single entities this row stands for when several are shown.</summary>
        public List<EntityPropertyItem> SubItems { get; set; } = new();

        public event EventHandler CommitRequested;
        public event EventHandler CancelRequested;

        /// <summary>Hands the row to another owner, e.g. the context of several entities it was merged into.</summary>
        public void SetContext(IConfigChanged context)
        {
            _context = context;
        }

        /// <summary>A value typed by the user: it replaces a mixed state and tells the context.</summary>
        protected void SetEditorValue(object value)
        {
            Value = value;
            ValueState = PropertyValueState.Single;
            NotifyIsChanged(this);
            if (_context is EntityPropertyListContext context)
                context.PropertyValueChanged(this);
        }

        /// <summary>Shows the row as "several values".</summary>
        public void MarkAsMultiValue()
        {
            ValueState = PropertyValueState.Mixed;
            _oldValueState = PropertyValueState.Mixed;
        }

        public virtual bool NotifyIsChanged(IConfigChanged sender = null)
        {
            IsChanged = PropertyValueSemantics.IsChanged(_oldValue, _oldValueState, Value, ValueState);
            _context?.NotifyIsChanged(this);
            return IsChanged;
        }

        /// <summary>Puts the loaded value back.</summary>
        public void Restore()
        {
            Value = _oldValue;
            ValueState = _oldValueState;
            ErrorMessage = null;
            HasValidationError = false;
            NotifyIsChanged(this);
        }

        /// <summary>
        /// Without <paramref name="updateDatabase"/>: the current value becomes the loaded one, after
        /// it was written to the drawing. With it: a row standing for several entities hands its
        /// value to their rows, so each entity writes it; the row itself stays changed.
        /// </summary>
        public void Save(bool updateDatabase = false)
        {
            if (updateDatabase)
            {
                foreach (var item in SubItems)
                {
                    item.Value = Value;
                    item.ValueState = PropertyValueState.Single;
                    item.NotifyIsChanged(this);
                }
                return;
            }
            _oldValue = Value;
            _oldValueState = ValueState;
            IsChanged = false;
            _context?.NotifyIsChanged(this);
        }

        public void RequestCommit() => CommitRequested?.Invoke(this, EventArgs.Empty);

        public void RequestCancel() => CancelRequested?.Invoke(this, EventArgs.Empty);

        public EntityPropertyItemSnapshot CaptureSnapshot() => new(this, Value, ValueState, _oldValue, _oldValueState, IsChanged);

        public void RestoreSnapshot(EntityPropertyItemSnapshot snapshot)
        {
            _oldValue = snapshot.OldValue;
            _oldValueState = snapshot.OldValueState;
            Value = snapshot.Value;
            ValueState = snapshot.ValueState;
            IsChanged = snapshot.IsChanged;
        }

        /// <summary>The row standing for <paramref name="subItems"/> of several entities; null when it cannot.</summary>
        public abstract EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems);
    }

    /// <summary>What a row held before a commit, to put back when the commit fails.</summary>
    public sealed record EntityPropertyItemSnapshot(
        EntityPropertyItem Item,
        object Value,
        PropertyValueState ValueState,
        object OldValue,
        PropertyValueState OldValueState,
        bool IsChanged);

    public static class EntityPropertyItemExtensions
    {
        public static TItem FindProperty<TItem>(this IEnumerable<EntityPropertyItem> items, PropertyValueType valueType)
            where TItem : EntityPropertyItem =>
            items?.FirstOrDefault(p => p.PropertyValueType == valueType) as TItem;
    }
}
