/*
 * Picks, builds and binds the editor control for one property grid row. The constructor settles
 * the value type with Nullable<T> unwrapped, whether null is allowed, and an EditorKind, taken
 * from FsPropertyEditorAttribute first and from the type or its TypeConverter second.
 * CreateElement builds the matching control and passes it to the grid's BindEditorInput.
 * CreateBinding then binds the property named by GetDependencyProperty to the inspected object
 * through PropertyValueConverter, with ConversionValidationRule rejecting input that will not
 * convert. Color and percent editors are grids whose Tag holds the value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Alrato.UI.Wpf.Controls;
using Alrato.UI.Wpf.Editing;
using Alrato.UI.Wpf.HandyControl.Controls;
using global::HandyControl.Controls;
 
namespace Alrato.UI.Wpf.HandyControl.Editors;
 
internal sealed class TypedPropertyEditor : PropertyEditorBase
{
    private readonly FsPropertyGrid _owner;
    private readonly PropertyDescriptor _descriptor;
    private readonly DescriptorContext _context;
    private readonly Type _valueType;
    private readonly bool _nullable;
    private readonly EditorKind _kind;
    private readonly List<Choice> _choices = [];
 
    internal TypedPropertyEditor(FsPropertyGrid owner, PropertyDescriptor descriptor, PropertyItem item)
    {
        _owner = owner;
        _descriptor = descriptor;
        // Converters get this context, so standard values and string conversion may depend on the
        // descriptor and on the object the row was built for.
        _context = new DescriptorContext(descriptor, item.Value);
        // int? gives _valueType int and _nullable true; a plain int gives int and false; reference
        // types such as string are never nullable here.
        _valueType = Nullable.GetUnderlyingType(descriptor.PropertyType) ?? descriptor.PropertyType;
        _nullable = Nullable.GetUnderlyingType(descriptor.PropertyType) is not null;
        _kind = SelectEditor();
 
        // A text-edited value that is not a string and cannot be parsed from text could never be
        // written back, so the row is made read-only up front; BindEditorInput then locks the
        // control and CreateBinding binds one way.
        if ((_kind is EditorKind.Text or EditorKind.Multiline)
            && _valueType != typeof(string)
            && !descriptor.Converter.CanConvertFrom(_context, typeof(string)))
        {
            item.IsReadOnly = true;
        }
    }
 
    private EditorKind SelectEditor()
    {
        // An explicit attribute wins; no attribute, or a kind the switch does not handle, falls
        // through to the type-based choice.
        var explicitKind = (_descriptor.Attributes[typeof(FsPropertyEditorAttribute)] as FsPropertyEditorAttribute)?.Kind;
        switch (explicitKind)
        {
            case FsPropertyEditorKind.Text:
                return EditorKind.Text;
            case FsPropertyEditorKind.MultilineText:
                return EditorKind.Multiline;
            case FsPropertyEditorKind.Date:
                // Checked against the unwrapped type, so DateTime and DateTime? both pass; any
                // other type throws at once.
                if (_valueType != typeof(DateTime))
                    throw new ArgumentException("Date 编辑器要求 DateTime 或 DateTime? 属性。", _descriptor.Name);
                return EditorKind.Date;
            case FsPropertyEditorKind.Percent:
            {
                var code = Type.GetTypeCode(_valueType);
                // The TypeCode range SByte through Decimal takes every integer, floating and
                // decimal type and rejects Boolean, Char and everything else.
                if (code is < TypeCode.SByte or > TypeCode.Decimal)
                    throw new ArgumentException("Percent 编辑器要求数值属性。", _descriptor.Name);
                // A slider cannot show or produce null, so a nullable number falls back to a text
                // box.
                return _nullable ? EditorKind.Text : EditorKind.Percent;
            }
        }
 
        if (_valueType == typeof(bool)) return EditorKind.Boolean;
        if (_valueType == typeof(Color)) return EditorKind.Color;
 
        // Only the enum's own [Flags] is checked; flags enums skip the list and end up in the text
        // editor.
        var enumeration = _valueType.IsEnum && !_valueType.IsDefined(typeof(FlagsAttribute), inherit: false);
        if (enumeration || (_valueType == typeof(string) && _descriptor.Converter.GetStandardValuesSupported(_context)))
        {
            System.Collections.ICollection? standardValues = enumeration
                ? Enum.GetValues(_valueType)
                : _descriptor.Converter.GetStandardValues(_context);
            // Only Nullable<T> enums get the leading unset entry with a null value; strings never
            // do, as _nullable is false for them.
            if (_nullable)
                _choices.Add(new Choice("未设置", null));
            if (standardValues is not null)
            {
                // Labels use the converter's string form, then ToString, then empty text; the raw
                // value is kept for SelectedValue.
                foreach (var value in standardValues)
                    _choices.Add(new Choice(
                        _descriptor.Converter.ConvertToString(_context, CultureInfo.CurrentCulture, value)
                        ?? value?.ToString() ?? string.Empty,
                        value));
            }
            // Enums always give a closed list; strings do so only when the converter calls its
            // standard values exclusive, otherwise the box is editable and free text is accepted.
            return enumeration || _descriptor.Converter.GetStandardValuesExclusive(_context)
                ? EditorKind.Choice
                : EditorKind.EditableChoice;
        }
        // Only integers up to 32 bits get the number box; long, ulong, float, double and decimal
        // fall through to text.
        if (_valueType == typeof(byte) || _valueType == typeof(sbyte) || _valueType == typeof(short)
            || _valueType == typeof(ushort) || _valueType == typeof(int) || _valueType == typeof(uint))
            return EditorKind.Integer;
 
        return EditorKind.Text;
    }
 
    public override FrameworkElement CreateElement(PropertyItem item)
    {
        switch (_kind)
        {
            case EditorKind.Boolean:
                // Three-state only for bool?, so null shows as the indeterminate mark.
                var checkBox = new System.Windows.Controls.CheckBox
                {
                    IsThreeState = _nullable,
                    VerticalAlignment = VerticalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    MinHeight = 30
                };
                checkBox.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.CheckBox");
                _owner.BindEditorInput(checkBox, item);
                return checkBox;
            case EditorKind.Choice:
            case EditorKind.EditableChoice:
                // Every element this editor builds shares the same _choices list. SelectedValue
                // carries the raw value for Choice; EditableChoice binds Text instead, so typed
                // text goes through the converter.
                var comboBox = new System.Windows.Controls.ComboBox
                {
                    ItemsSource = _choices,
                    DisplayMemberPath = nameof(Choice.Label),
                    SelectedValuePath = nameof(Choice.Value),
                    IsEditable = _kind == EditorKind.EditableChoice,
                    IsTextSearchEnabled = true
                };
                System.Windows.Controls.TextSearch.SetTextPath(comboBox, nameof(Choice.Label));
                comboBox.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.ComboBox");
                _owner.BindEditorInput(comboBox, item);
                return comboBox;
            case EditorKind.Integer:
                // Limits come by reflection from the value type's static MinValue and MaxValue
                // fields, nameof(int.MinValue) serving only as the field name, so byte gives 0 to
                // 255 as doubles. Empty input and the clear button exist only for nullable types.
                var numberBox = new FsNumberBox
                {
                    InvalidInputBehavior = NumberInvalidInputBehavior.PreserveText,
                    DecimalPlaces = 0,
                    AllowEmpty = _nullable,
                    ClearButtonEnabled = _nullable,
                    Minimum = Convert.ToDouble(_valueType.GetField(nameof(int.MinValue))!.GetValue(null),
                        CultureInfo.InvariantCulture),
                    Maximum = Convert.ToDouble(_valueType.GetField(nameof(int.MaxValue))!.GetValue(null),
                        CultureInfo.InvariantCulture)
                };
                numberBox.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.NumberBox");
                _owner.BindEditorInput(numberBox, item);
                return numberBox;
            case EditorKind.Date:
                var datePicker = new System.Windows.Controls.DatePicker
                {
                    SelectedDateFormat = DatePickerFormat.Short,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    MinHeight = 30
                };
                datePicker.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.DatePicker");
                _owner.BindEditorInput(datePicker, item);
                return datePicker;
            case EditorKind.Color:
                return CreateColorEditor(item);
            case EditorKind.Percent:
                return CreatePercentEditor(item);
            default:
                var textBox = new System.Windows.Controls.TextBox
                {
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                textBox.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.TextBox");
                if (_kind == EditorKind.Multiline)
                {
                    textBox.AcceptsReturn = true;
                    textBox.TextWrapping = TextWrapping.Wrap;
                    textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    textBox.MinHeight = 76;
                }
                // Locks through IsReadOnly rather than disabling, keeping read-only text copyable.
                _owner.BindEditorInput(textBox, item, textReadOnly: true);
                return textBox;
        }
    }
 
    /// <summary>
    /// The outer property binding puts the Color in grid.Tag. The swatch and text box both read
    /// Tag, and a valid edit writes a Color back to Tag, which the outer binding passes on to the
    /// property.
    /// </summary>
    private Grid CreateColorEditor(PropertyItem item)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var swatch = new Border
        {
            Margin = new Thickness(0, 0, 8, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            ToolTip = "颜色名称或 #RRGGBB / #AARRGGBB；可空颜色允许清空。"
        };
        swatch.SetResourceReference(Border.BorderBrushProperty, "Alrato.UI.BorderLight");
        swatch.SetBinding(Border.BackgroundProperty, new Binding(nameof(FrameworkElement.Tag))
        {
            Source = grid,
            Converter = ColorBrushConverter.Instance
        });
        var textBox = new System.Windows.Controls.TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        textBox.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.TextBox");
        var colorConverter = new ColorTextConverter(_nullable);
        // Commits on focus loss so half-typed text is not parsed per keystroke; read-only rows
        // bind one way, so text never reaches Tag.
        var binding = new Binding(nameof(FrameworkElement.Tag))
        {
            Source = grid,
            Mode = item.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
            Converter = colorConverter,
            ValidatesOnExceptions = true
        };
        // Parse runs on the raw text first, so blank text for a non-nullable colour or an unknown
        // name becomes a validation error and Tag is left unchanged.
        binding.ValidationRules.Add(new ConversionValidationRule((value, culture) => colorConverter.Parse(value)));
        textBox.SetBinding(System.Windows.Controls.TextBox.TextProperty, binding);
        _owner.BindEditorInput(textBox, item, textReadOnly: true);
        Grid.SetColumn(textBox, 1);
        grid.Children.Add(swatch);
        grid.Children.Add(textBox);
        return grid;
    }
 
    /// <summary>
    /// The value sits in grid.Tag as is, and the slider reads and writes it on a fixed 0 to 100
    /// scale in whole steps. An int of 42 shows 42%; dragging to 57 puts the double 57 in Tag,
    /// which ConvertInput turns into int 57.
    /// </summary>
    private Grid CreatePercentEditor(PropertyItem item)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        var slider = new System.Windows.Controls.Slider
        {
            Minimum = 0,
            Maximum = 100,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 30
        };
        slider.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.Slider");
        slider.SetBinding(System.Windows.Controls.Slider.ValueProperty, new Binding(nameof(FrameworkElement.Tag))
        {
            Source = grid,
            Mode = item.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay
        });
        _owner.BindEditorInput(slider, item);
        var readout = new System.Windows.Controls.TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        readout.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Alrato.UI.TextDark");
        readout.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding(nameof(slider.Value))
        {
            Source = slider,
            StringFormat = "{0:0}%"
        });
        Grid.SetColumn(readout, 1);
        grid.Children.Add(slider);
        grid.Children.Add(readout);
        return grid;
    }
 
    /// <summary>
    /// Choice targets SelectedValue so raw values move without text conversion, EditableChoice
    /// targets Text so free input is parsed, and color and percent target the grid's Tag.
    /// </summary>
    public override DependencyProperty GetDependencyProperty() => _kind switch
    {
        EditorKind.Boolean => System.Windows.Controls.CheckBox.IsCheckedProperty,
        EditorKind.Choice => System.Windows.Controls.ComboBox.SelectedValueProperty,
        EditorKind.EditableChoice => System.Windows.Controls.ComboBox.TextProperty,
        EditorKind.Integer => global::Wpf.Ui.Controls.NumberBox.ValueProperty,
        EditorKind.Date => System.Windows.Controls.DatePicker.SelectedDateProperty,
        EditorKind.Color or EditorKind.Percent => FrameworkElement.TagProperty,
        _ => System.Windows.Controls.TextBox.TextProperty
    };
 
    public override void CreateBinding(PropertyItem item, DependencyObject element)
    {
        var converter = new PropertyValueConverter(this, item);
        // The path is the property name on item.Value, the inspected object. Text-like kinds
        // commit on focus loss, the rest on every change; setter exceptions and IDataErrorInfo
        // errors also show as validation errors.
        var binding = new Binding(item.PropertyName)
        {
            Source = item.Value,
            Mode = item.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
            UpdateSourceTrigger = _kind is EditorKind.Text or EditorKind.Multiline or EditorKind.EditableChoice
                ? UpdateSourceTrigger.LostFocus
                : UpdateSourceTrigger.PropertyChanged,
            Converter = converter,
            ValidatesOnExceptions = true,
            ValidatesOnDataErrors = true
        };
        // The rule runs ConvertInput on the raw control value before the converter, so text such
        // as "abc" for an int is flagged and nothing is written.
        binding.ValidationRules.Add(new ConversionValidationRule(converter.ConvertInput));
        BindingOperations.SetBinding(element, GetDependencyProperty(), binding);
    }
 
    private sealed class PropertyValueConverter : IValueConverter
    {
        private readonly TypedPropertyEditor _editor;
        private readonly PropertyItem _item;
 
        internal PropertyValueConverter(TypedPropertyEditor editor, PropertyItem item)
        {
            _editor = editor;
            _item = item;
        }
 
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Text kinds show null as empty text and other values in the converter's string form,
            // or ToString when the converter cannot produce strings.
            if (_editor._kind is EditorKind.Text or EditorKind.Multiline or EditorKind.EditableChoice)
                return value is null
                    ? string.Empty
                    : _editor._descriptor.Converter.CanConvertTo(_editor._context, typeof(string))
                        ? _editor._descriptor.Converter.ConvertToString(_editor._context, culture, value)!
                        : value.ToString()!;
            // The number box works in double, so integers are widened, e.g. byte 7 to 7.0.
            if (_editor._kind == EditorKind.Integer && value is not null)
                return System.Convert.ToDouble(value, culture);
            // Other kinds take the value unchanged, null included.
            return value!;
        }
 
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A second guard besides the locked control: a locked row or grid never writes back,
            // even if the control's value changes.
            if (_item.IsReadOnly || _editor._owner.IsReadOnly)
                return Binding.DoNothing;
            var converted = ConvertInput(value, culture);
            // Equal values are not written, e.g. text "42" parsed to 42 against a current 42 sets
            // nothing.
            return Equals(_editor._descriptor.GetValue(_item.Value), converted) ? Binding.DoNothing : converted;
        }
 
        /// <summary>
        /// Shared by ConvertBack and the validation rule, so a value that passes validation
        /// converts the same way when written.
        /// </summary>
        internal object? ConvertInput(object? value, CultureInfo culture)
        {
            var converted = value;
            // Text kinds parse the typed string; Integer and Percent change the control's number
            // to the property's own type, e.g. 57.0 to int 57; other kinds pass the value through.
            if (_editor._kind is EditorKind.Text or EditorKind.Multiline or EditorKind.EditableChoice)
            {
                // String properties keep the text as typed; other types read whitespace as null
                // when nullable, so int? with blank text gives null; otherwise the converter
                // parses and throws on text like "abc".
                var text = value as string ?? string.Empty;
                converted = _editor._valueType == typeof(string)
                    ? text
                    : string.IsNullOrWhiteSpace(text) && _editor._nullable
                        ? null
                        : _editor._descriptor.Converter.ConvertFromString(_editor._context, culture, text);
            }
            else if (_editor._kind == EditorKind.Integer || _editor._kind == EditorKind.Percent)
                converted = value is null ? null : System.Convert.ChangeType(value, _editor._valueType, culture);
            return converted;
        }
    }
 
    /// <summary>
    /// One combo box entry: the label shown and searched, and the value bound.
    /// </summary>
    private sealed class Choice
    {
        public Choice(string label, object? value)
        {
            Label = label;
            Value = value;
        }
 
        public string Label { get; }
 
        public object? Value { get; }
    }
 
    /// <summary>
    /// Minimal context for TypeConverter calls: it supplies the descriptor and the instance
    /// captured when the editor was built, with no container and no services.
    /// </summary>
    private sealed class DescriptorContext : ITypeDescriptorContext
    {
        internal DescriptorContext(PropertyDescriptor descriptor, object? instance)
        {
            PropertyDescriptor = descriptor;
            Instance = instance;
        }
 
        public IContainer Container => null!;
 
        public object? Instance { get; }
 
        public PropertyDescriptor PropertyDescriptor { get; }
 
        public object? GetService(Type serviceType) => null;
 
        public bool OnComponentChanging() => true;
 
        public void OnComponentChanged()
        {
        }
    }
 
    /// <summary>
    /// Paints the swatch: a Color gives a new solid brush, anything else, null included, gives
    /// transparent.
    /// </summary>
    private sealed class ColorBrushConverter : IValueConverter
    {
        internal static readonly ColorBrushConverter Instance = new();
 
        public object Convert(object? value, Type type, object? parameter, CultureInfo culture) =>
            value is Color color ? new SolidColorBrush(color) : Brushes.Transparent;
 
        public object ConvertBack(object? value, Type type, object? parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }
 
    /// <summary>
    /// Convert shows a Color in its Color.ToString form and anything else as empty text;
    /// ConvertBack and the validation rule both go through Parse.
    /// </summary>
    private sealed class ColorTextConverter : IValueConverter
    {
        private readonly bool _nullable;
 
        internal ColorTextConverter(bool nullable) => _nullable = nullable;
 
        public object Convert(object? value, Type type, object? parameter, CultureInfo culture) =>
            value is Color color ? color.ToString(culture) : string.Empty;
 
        public object? ConvertBack(object? value, Type type, object? parameter, CultureInfo culture) =>
            Parse(value);
 
        internal object? Parse(object? value)
        {
            var text = value as string ?? string.Empty;
            // Blank text clears a nullable colour to null; for a non-nullable one it throws
            // FormatException, which the validation rule reports.
            if (string.IsNullOrWhiteSpace(text))
            {
                if (_nullable) return null;
                throw new FormatException("颜色不能为空。");
            }
            // WPF's ColorConverter reads named colours and hex forms; other text throws.
            return ColorConverter.ConvertFromString(text);
        }
    }
 
    /// <summary>
    /// Multiline, Date and Percent come only from the attribute; the other kinds also come from the
    /// property type.
    /// </summary>
    private enum EditorKind
    {
        Text,
        Multiline,
        Boolean,
        Choice,
        EditableChoice,
        Integer,
        Date,
        Color,
        Percent
    }
}
