/*
 * Edits a Flags enum property, nullable or not, in a check combo box where each browsable enum
 * field is a checkable option. The editor wrapper sets EnumType from the property type, which
 * rebuilds the options and the mask of bits they cover. It then reads the current Value into a
 * draft of bits plus a null flag. Checking options, select-all, clear-all and outside changes to
 * the selected items all edit only that draft, and the base class turns the draft into Value
 * through BuildSelectionValue. Bits that no option covers survive every edit and are shown in the
 * text in hex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using Alrato.UI.Wpf.Editing;
using Alrato.UI.Wpf.Toolkit.Primitives;


namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

/// <summary>
/// Editor for Flags enumeration values.
/// </summary>
public class EnumCheckComboBoxEditor : TypeEditor<CheckComboBox>
{
    /// <summary>
    /// The grid binds to the combo box's own Value property, which holds the boxed enum value.
    /// </summary>
    protected override void SetValueDependencyProperty()
    {
        ValueProperty = PropertyGridEditorEnumCheckComboBox.ValueProperty;
    }

    protected override CheckComboBox CreateEditor()
    {
        return new PropertyGridEditorEnumCheckComboBox();
    }

    /// <summary>
    /// Assigning EnumType rebuilds the options; a property type that is not a Flags enum or its
    /// nullable form fails the EnumType validation callback, and the assignment throws.
    /// </summary>
    protected override void SetControlProperties(PropertyItem propertyItem)
    {
        var editor = (PropertyGridEditorEnumCheckComboBox)Editor;
        editor.EnumType = propertyItem.PropertyType;
        editor.IsReadOnly = propertyItem.IsReadOnly;
    }
}

public class PropertyGridEditorEnumCheckComboBox : CheckComboBox
{
    /// <summary>
    /// One checkable entry: display text, the bits it stands for, and whether it is the "not set"
    /// entry offered only for nullable types.
    /// </summary>
    private sealed class FlagsOption
    {
        internal FlagsOption(string name, ulong bits, bool isNull)
        {
            Name = name;
            Bits = bits;
            IsNull = isNull;
        }

        internal string Name { get; }
        internal ulong Bits { get; }
        internal bool IsNull { get; }

        public override string ToString() => Name;
    }
    /// <summary>
    /// The validation callback accepts null or a Flags enum type, nullable or not; any other type
    /// makes the assignment throw.
    /// </summary>
    public static readonly DependencyProperty EnumTypeProperty =
        DependencyProperty.Register(nameof(EnumType), typeof(Type), typeof(PropertyGridEditorEnumCheckComboBox),
            new PropertyMetadata(null, OnEnumTypeChanged),
            value => value == null || IsFlagsType((Type)value));

    /// <summary>
    /// Binds two-way by default, so committed values flow back to the bound source without an
    /// explicit binding mode.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(object), typeof(PropertyGridEditorEnumCheckComboBox),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

    private FlagsOption[] _options = Array.Empty<FlagsOption>();
    /// <summary>
    /// OR of every option's bits; only these bits can be toggled from the list.
    /// </summary>
    private ulong _editableMask;
    /// <summary>
    /// Bits of the last value read that no option covers; every edit keeps them set.
    /// </summary>
    private ulong _unknownBits;
    /// <summary>
    /// Pending selection that becomes Value on commit; _draftIsNull marks a pending null, possible
    /// only for nullable types.
    /// </summary>
    private ulong _draftBits;
    private bool _draftIsNull;

    static PropertyGridEditorEnumCheckComboBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGridEditorEnumCheckComboBox),
            new FrameworkPropertyMetadata(typeof(PropertyGridEditorEnumCheckComboBox)));
    }

    /// <summary>
    /// Enum.
    /// </summary>
    public Type EnumType
    {
        get => (Type)GetValue(EnumTypeProperty);
        set => SetValue(EnumTypeProperty, value);
    }

    /// <summary>
    /// Value of Enum.
    /// </summary>
    public object Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override DependencyProperty SelectionValueProperty => ValueProperty;

    /// <summary>
    /// Also reports pending input when the value built from the draft differs from Value, such as
    /// an option checked but not yet committed.
    /// </summary>
    public override bool HasUncommittedText =>
        base.HasUncommittedText ||
        (EnumType != null && !Equals(Value, BuildSelectionValue()));

    /// <summary>
    /// The enum type with any Nullable wrapper removed, used for reflection and for building
    /// values.
    /// </summary>
    private Type FlagsType => Nullable.GetUnderlyingType(EnumType) ?? EnumType;
    private bool AllowsNull => EnumType != null && Nullable.GetUnderlyingType(EnumType) != null;

    private static bool IsFlagsType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsEnum && type.IsDefined(typeof(FlagsAttribute), false);
    }

    /// <summary>
    /// Rebuilds the options; for a non-nullable type a null Value is replaced by the enum's zero
    /// value, then the selection is re-read from Value.
    /// </summary>
    private static void OnEnumTypeChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var editor = (PropertyGridEditorEnumCheckComboBox)owner;
        editor.CreateOptions();
        if (editor.Value == null && !editor.AllowsNull && editor.EnumType != null)
        {
            editor.SetCurrentValue(ValueProperty, FlagsBits.Create(editor.FlagsType, 0));
        }
        editor.SynchronizeSelectionFromValue();
    }

    /// <summary>
    /// Ignores changes the control makes while committing its own selection. With no EnumType yet,
    /// the first non-null value sets it; that triggers the rebuild and synchronization, so nothing
    /// more is done here.
    /// </summary>
    private static void OnValueChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var editor = (PropertyGridEditorEnumCheckComboBox)owner;
        if (editor.IsCommittingSelection)
        {
            return;
        }

        if (editor.EnumType == null && args.NewValue != null)
        {
            editor.EnumType = args.NewValue.GetType();
            return;
        }

        editor.SynchronizeSelectionFromValue();
    }

    /// <summary>
    /// Builds the options in declaration order, with a "not set" entry first for nullable types.
    /// Fields marked Browsable(false) are skipped, and the Description attribute, when present,
    /// replaces the field name.
    /// </summary>
    private void CreateOptions()
    {
        if (EnumType == null)
        {
            _options = Array.Empty<FlagsOption>();
            return;
        }

        var options = new List<FlagsOption>();
        if (AllowsNull)
        {
            options.Add(new FlagsOption("未设置", 0, true));
        }

        var seen = new HashSet<ulong>();
        var fields = FlagsType.GetFields(BindingFlags.Public | BindingFlags.Static).OrderBy(field => field.MetadataToken);
        foreach (var field in fields)
        {
            if (field.GetCustomAttributes(typeof(BrowsableAttribute), false).OfType<BrowsableAttribute>().Any(attribute => !attribute.Browsable))
            {
                continue;
            }
            ulong bits = FlagsBits.Get(field.GetValue(null)!);
            // A field whose value repeats an earlier one is dropped; with A = 1 and a later alias
            // B = 1, only A is listed.
            if (!seen.Add(bits)) continue;
            string name = field.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault()?.Description
                ?? field.Name;
            options.Add(new FlagsOption(name, bits, false));
        }

        _options = options.ToArray();
        // Example: options with values 0, 1, 2 and 4 give a mask of 7.
        _editableMask = _options.Aggregate(0UL, (bits, option) => bits | option.Bits);
        ItemsSource = _options;
    }

    /// <summary>
    /// Throws when Value is not exactly the unwrapped enum type. Example: mask 7 and value bits
    /// 0x0D give unknown bits 0x08 and a draft of 0x0D, with options 1 and 4 checked.
    /// </summary>
    protected override void ReadSelectionFromValue()
    {
        if (EnumType == null) return;
        if (Value != null && Value.GetType() != FlagsType)
        {
            throw new ArgumentException("Value 必须是 EnumType 指定的枚举类型。");
        }

        ulong bits = Value == null ? 0UL : FlagsBits.Get(Value);
        _unknownBits = bits & ~_editableMask;
        _draftBits = bits;
        // A null Value reads as a null draft only for nullable types; otherwise it reads as zero
        // bits.
        _draftIsNull = Value == null && AllowsNull;
        UpdateSelectedItems(MatchingOptions(_draftIsNull, bits).ToArray());
    }

    /// <summary>
    /// A null draft matches only the "not set" entry. Otherwise a zero option matches only when no
    /// bits are set, and any other option only when all its bits are set, so a combined option of 3
    /// shows checked only when both 1 and 2 are set.
    /// </summary>
    private IEnumerable<object> MatchingOptions(bool isNull, ulong bits)
        => _options.Where(option => isNull ? option.IsNull :
            !option.IsNull && (option.Bits == 0 ? bits == 0 : (bits & option.Bits) == option.Bits)).Cast<object>();

    protected override object? BuildSelectionValue()
    {
        if (EnumType == null) return null;
        if (_draftIsNull) return null;
        return FlagsBits.Create(FlagsType, _draftBits);
    }

    /// <summary>
    /// Saves the draft as a (bits, isNull) tuple; RestoreSelectionDraft casts back to exactly this
    /// shape.
    /// </summary>
    protected override object CaptureSelectionDraft() => Tuple.Create(_draftBits, _draftIsNull);

    protected override void RestoreSelectionDraft(object draft)
    {
        var state = (Tuple<ulong, bool>)draft;
        _draftBits = state.Item1;
        _draftIsNull = state.Item2;
        SetSelectionItems(MatchingOptions(_draftIsNull, _draftBits));
    }

    /// <summary>
    /// Applies one option being checked or unchecked to the draft. Returns true without changes
    /// while syncing from Value, and false for foreign items or when no enum type is set. Example:
    /// draft 0x0D with unknown bits 0x08, unchecking option 4 gives 0x09.
    /// </summary>
    protected override bool ApplyItemSelection(object? item, bool isSelected)
    {
        if (IsSynchronizingSelection) return true;
        if (item is not FlagsOption option || EnumType == null) return false;
        // Leaving a null draft starts from just the unknown bits rather than stale draft bits.
        ulong bits = _draftIsNull ? _unknownBits : _draftBits;
        // Only checking the "not set" entry makes the draft null; unchecking it falls through and
        // leaves just the unknown bits.
        bool isNull = option.IsNull && isSelected;
        if (!isNull)
        {
            // Checking a zero option clears all option bits; unchecking any option still restores
            // the unknown bits.
            bits = option.Bits == 0 ? _unknownBits :
                isSelected ? bits | option.Bits : bits & ~option.Bits | _unknownBits;
        }

        _draftBits = bits;
        _draftIsNull = isNull;
        // Re-derives the checked items from the new bits, so combined and zero options follow the
        // draft.
        SetSelectionItems(MatchingOptions(isNull, bits));
        SelectionDraftChanged();
        OnItemSelectionChanged(new ItemSelectionChangedEventArgs(Selector.ItemSelectionChangedEvent, this, item, isSelected));
        return true;
    }

    /// <summary>
    /// Sets every option bit plus the unknown bits and clears the null state; read-only or disabled
    /// controls are left unchanged.
    /// </summary>
    public override void SelectAll()
    {
        if (IsReadOnly || !IsEnabled) return;
        _draftBits = _editableMask | _unknownBits;
        _draftIsNull = false;
        SetSelectionItems(MatchingOptions(_draftIsNull, _draftBits));
        SelectionDraftChanged();
    }

    /// <summary>
    /// Clears to the unknown bits; for a nullable type with no unknown bits the draft becomes null
    /// instead of zero.
    /// </summary>
    public override void UnSelectAll()
    {
        if (IsReadOnly || !IsEnabled) return;
        _draftBits = _unknownBits;
        _draftIsNull = AllowsNull && _unknownBits == 0;
        SetSelectionItems(MatchingOptions(_draftIsNull, _draftBits));
        SelectionDraftChanged();
    }

    /// <summary>
    /// Replays outside changes to the selected items onto the draft: removed options clear their
    /// bits, keeping unknown bits, added options OR theirs in, an added zero option resets to the
    /// unknown bits, and the last added item decides the null flag.
    /// </summary>
    protected override void OnSelectedItemsCollectionChanged(object sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        if (!IsSynchronizingSelection)
        {
            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                _draftBits = _unknownBits;
                // A reset clears to the unknown bits, and to null only when the type is nullable
                // and there are no unknown bits.
                _draftIsNull = AllowsNull && _unknownBits == 0;
            }
            if (args.OldItems != null)
            {
                foreach (FlagsOption option in args.OldItems)
                {
                    _draftBits = _draftBits & ~option.Bits | _unknownBits;
                }
            }
            if (args.NewItems != null)
            {
                foreach (FlagsOption option in args.NewItems)
                {
                    _draftIsNull = option.IsNull;
                    _draftBits = option.Bits == 0 ? _unknownBits : _draftBits | option.Bits;
                }
            }
        }
        base.OnSelectedItemsCollectionChanged(sender, args);
    }

    /// <summary>
    /// True when every option bit is set, false when none are, the draft is null or no options
    /// exist, and null (indeterminate) otherwise; mask 7 with bits 5 gives null.
    /// </summary>
    protected override bool? GetAllItemsSelectionState()
    {
        if (EnumType == null || _editableMask == 0) return false;
        object? current = BuildSelectionValue();
        if (current == null) return false;
        ulong bits = FlagsBits.Get(current) & _editableMask;
        if (bits == _editableMask) return true;
        return bits == 0 ? false : null;
    }

    protected override void UpdateText()
    {
        base.UpdateText();
        ulong selected = SelectedItems.Cast<FlagsOption>()
            .Aggregate(0UL, (bits, option) => bits | option.Bits);
        // Draft bits that no checked option accounts for; draft 0x09 with only option 1 checked
        // leaves 0x8, which is appended in hex.
        ulong unshown = _draftIsNull ? 0 : _draftBits & ~selected;
        if (unshown != 0)
        {
            SetCurrentValue(TextProperty, Text + "（未显示位 0x" + unshown.ToString("X") + "）");
        }
    }
}

/// <summary>
/// Converts enum values to and from a ulong bit pattern whatever the enum's underlying integer
/// type.
/// </summary>
internal static class FlagsBits
{
    /// <summary>
    /// Signed values are cast to the unsigned type of the same width so negatives keep their bit
    /// pattern instead of sign-extending: an sbyte -1 gives 0xFF.
    /// </summary>
    internal static ulong Get(object value) => Type.GetTypeCode(Enum.GetUnderlyingType(value.GetType())) switch
    {
        TypeCode.SByte => unchecked((byte)Convert.ToSByte(value)),
        TypeCode.Int16 => unchecked((ushort)Convert.ToInt16(value)),
        TypeCode.Int32 => unchecked((uint)Convert.ToInt32(value)),
        TypeCode.Int64 => unchecked((ulong)Convert.ToInt64(value)),
        _ => Convert.ToUInt64(value),
    };

    /// <summary>
    /// Truncates the bits to the underlying type's width, reinterpreting them as signed where
    /// needed, then boxes them as the enum; 0xFF for an sbyte-based enum gives -1.
    /// </summary>
    internal static object Create(Type type, ulong bits)
    {
        object numeric = Type.GetTypeCode(Enum.GetUnderlyingType(type)) switch
        {
            TypeCode.SByte => unchecked((sbyte)bits),
            TypeCode.Byte => unchecked((byte)bits),
            TypeCode.Int16 => unchecked((short)bits),
            TypeCode.UInt16 => unchecked((ushort)bits),
            TypeCode.Int32 => unchecked((int)bits),
            TypeCode.UInt32 => unchecked((uint)bits),
            TypeCode.Int64 => unchecked((long)bits),
            _ => bits,
        };
        return Enum.ToObject(type, numeric);
    }
}
