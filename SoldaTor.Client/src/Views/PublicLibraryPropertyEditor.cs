/*
 * Shows the fields of the view model's current property session as one or two categorized property
 * grids, one for the primary groups and one for the secondary groups. Each group list is wrapped
 * in a FieldBag, whose FieldProperty descriptors turn every ResourceEditorField into a grid
 * property that converts between the field's Text and a typed value. Rebuild runs on load, on
 * data-context change and whenever PropertySession changes, and replaces the grids only when the
 * session instance differs. ArrangeColumns then puts the secondary grid beside or below the
 * primary grid, depending on the available width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Wpf;
using Alrato.UI.Wpf.Editing;
using Alrato.UI.Wpf.Toolkit;
using Alrato.UI.Wpf.Toolkit.Primitives;
using Alrato.UI.Wpf.Toolkit.PropertyGrid;
using Alrato.UI.Wpf.Toolkit.PropertyGrid.Attributes;
using Alrato.UI.Wpf.Xceed.Controls;

namespace SoldaTor.Client.Views;

public sealed class PublicLibraryPropertyEditor : UserControl
{
    private const double DefaultNameColumnWidth = 152;
    private const double CompactNameColumnWidth = 140;
    private const double MinimumNumericEditorWidth = 120;
    /// <summary>
    /// In compact layout two columns need a viewport of at least 288 * 2 + 14 = 590 units, so each
    /// grid gets its minimum width plus the gap.
    /// </summary>
    private const double MinimumCompactGridWidth = 288;
    private const double ColumnGap = 14;
    private readonly List<FsXceedPropertyGrid> _grids = [];
    /// <summary>
    /// Each bag holds PropertyChanged subscriptions on the session's fields, so ClearGrids must
    /// dispose every bag it drops.
    /// </summary>
    private readonly List<FieldBag> _bags = [];
    private ResourceManagerViewModel? _editor;
    private ResourcePropertySession? _session;
    private Grid? _layout;
    private FsXceedPropertyGrid? _secondary;
    /// <summary>
    /// The column count last applied; 0 after ClearGrids, so the next ArrangeColumns always applies
    /// a layout.
    /// </summary>
    private int _columns;

    /// <summary>
    /// Node and edge sessions use the compact layout: narrower name column, shorter rows and a
    /// styled scroll viewer.
    /// </summary>
    private bool UseCompactLayout => _session?.Kind is "node" or "edge";

    public PublicLibraryPropertyEditor()
    {
        // Attach must run before Rebuild, because Rebuild reads the session from _editor.
        Loaded += (_, _) => { Attach(); Rebuild(); };
        // Disposing the bags removes their handlers from the fields, so an unloaded editor stops
        // reacting to field edits.
        Unloaded += (_, _) => { Detach(); ClearGrids(); _session = null; };
        DataContextChanged += (_, _) => { Attach(); Rebuild(); };
        SizeChanged += (_, _) => ArrangeColumns();
    }

    private void Attach()
    {
        // Detaching first keeps the handler from being added twice when Loaded and
        // DataContextChanged both call Attach.
        Detach();
        _editor = DataContext as ResourceManagerViewModel;
        if (_editor is not null) _editor.PropertyChanged += EditorChanged;
    }

    private void Detach()
    {
        if (_editor is not null) _editor.PropertyChanged -= EditorChanged;
        _editor = null;
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ResourceManagerViewModel.PropertySession)) Rebuild();
    }

    private void ClearGrids()
    {
        Content = null;
        foreach (var bag in _bags) bag.Dispose();
        _bags.Clear(); _grids.Clear(); _layout = null; _secondary = null; _columns = 0;
    }

    private void Rebuild()
    {
        var session = _editor?.PropertySession;
        // The same session with existing grids only needs a layout pass; a different session, or
        // no grids yet, rebuilds everything.
        if (ReferenceEquals(session, _session) && _grids.Count > 0) { ArrangeColumns(); return; }
        ClearGrids();
        _session = session;
        if (session is null) return;
        // Three columns (primary, gap, secondary) with the gap and secondary columns at zero
        // width, plus two auto rows; single-column mode stacks the secondary grid in row 1.
        _layout = new Grid();
        _layout.ColumnDefinitions.Add(new());
        _layout.ColumnDefinitions.Add(new() { Width = new(0) });
        _layout.ColumnDefinitions.Add(new() { Width = new(0) });
        _layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _layout.Children.Add(CreateGrid(session, session.PrimaryGroups));
        if (session.SecondaryGroups.Count > 0)
        {
            _secondary = CreateGrid(session, session.SecondaryGroups);
            _layout.Children.Add(_secondary);
        }
        var scrollViewer = new ScrollViewer
        {
            Content = _layout,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        if (UseCompactLayout) scrollViewer.SetResourceReference(StyleProperty, "Lt.Client.PublicLibrary.PropertyScrollViewer");
        // ScrollChanged is routed, so events bubbling from scroll viewers inside the grids are
        // ignored; only width changes of this viewport trigger a re-layout.
        scrollViewer.ScrollChanged += (_, args) =>
        {
            if (ReferenceEquals(args.OriginalSource, scrollViewer) && args.ViewportWidthChange != 0) ArrangeColumns();
        };
        Content = scrollViewer;
        ArrangeColumns();
    }

    private void ArrangeColumns()
    {
        if (_layout is null) return;
        // Two columns only when a secondary grid exists and there is room. Example: compact with a
        // viewport of 600 gives 600 >= 590, so 2; non-compact needs ActualWidth of at least 800.
        var columns = _secondary is not null && (UseCompactLayout ? Content is ScrollViewer { ViewportWidth: >= MinimumCompactGridWidth * 2 + ColumnGap } : ActualWidth >= 800)
            ? 2 : 1;
        // An unchanged count returns early, so frequent size events don't reset column widths and
        // margins.
        if (columns == _columns) return;
        _columns = columns;
        _layout.ColumnDefinitions[1].Width = new(columns == 2 ? ColumnGap : 0);
        _layout.ColumnDefinitions[2].Width = columns == 2 ? new(1, GridUnitType.Star) : new(0);
        if (_secondary is null) return;
        Grid.SetColumn(_secondary, columns == 2 ? 2 : 0); Grid.SetRow(_secondary, columns == 2 ? 0 : 1);
        // Stacked below the primary grid, the secondary grid gets a top margin (8 compact, 12
        // otherwise); side by side, the gap column does the spacing.
        _secondary.Margin = columns == 2 ? new(0) : new(0, UseCompactLayout ? 8 : 12, 0, 0);
    }

    private FsXceedPropertyGrid CreateGrid(ResourcePropertySession session, IEnumerable<ResourceEditorFieldGroup> groups)
    {
        // Each grid gets its own bag over only its own groups.
        var bag = new FieldBag(session, groups);
        _bags.Add(bag);
        var compact = UseCompactLayout;
        var grid = new FsXceedPropertyGrid
        {
            SelectedObject = bag, IsCategorized = true,
            NameColumnWidth = compact ? CompactNameColumnWidth : DefaultNameColumnWidth,
            ShowSearchBox = false, ShowSummary = false, Padding = new(0), BorderThickness = new(0), FontSize = 13,
        };
        // Within this grid, every CheckBox is collapsed and uses the named template.
        grid.Resources[typeof(CheckBox)] = new Style(typeof(CheckBox))
        {
            Setters =
            {
                new Setter(OverridesDefaultStyleProperty, true),
                new Setter(VisibilityProperty, Visibility.Collapsed),
                new Setter(TemplateProperty, grid.FindResource("Alrato.UI.Xceed.CheckBox.Template")),
            },
        };
        // Only items whose property name is a key in session.Fields get a custom editor; any other
        // item keeps the grid's default editor.
        grid.PreparePropertyItem += (_, args) =>
        {
            if (args.PropertyItem is PropertyItem item && session.Fields.TryGetValue(item.PropertyName, out var field))
            {
                if (compact) item.MinHeight = 28;
                item.Editor = CreateEditor(field, item, compact);
            }
        };
        _grids.Add(grid);
        return grid;
    }

    /// <summary>
    /// Writes the field's Text on every keystroke and surfaces the field's IDataErrorInfo errors as
    /// validation errors.
    /// </summary>
    private static Binding FieldBinding(ResourceEditorField field) => new(nameof(ResourceEditorField.Text))
    { Source = field, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ValidatesOnDataErrors = true, NotifyOnValidationError = true };

    /// <summary>
    /// With an explicit trigger, edits flow to the item's Value only when UpdateSource is called;
    /// changes to Value still reach the editor.
    /// </summary>
    private static Binding ValueBinding(PropertyItem item) => new(nameof(PropertyItem.Value))
    { Source = item, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit, ValidatesOnExceptions = true };

    /// <summary>
    /// Choices take priority over the value type: a field with choices gets a combo box even if it
    /// is numeric. Then double?, int?, and text for everything else.
    /// </summary>
    private static FrameworkElement CreateEditor(ResourceEditorField field, PropertyItem item, bool compact)
    {
        FrameworkElement editor;
        if (field.HasChoices)
        {
            var combo = new ComboBox { ItemsSource = field.Choices, DisplayMemberPath = nameof(EditorChoice.Label), SelectedValuePath = nameof(EditorChoice.Value) };
            combo.SetResourceReference(StyleProperty, "Alrato.UI.ComboBox");
            combo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, FieldBinding(field)); editor = combo;
        }
        else if (field.Definition.Type == typeof(double?))
        {
            var numeric = new DoubleUpDown { AllowEmpty = true, InvalidInputBehavior = NumberInvalidInputBehavior.RestoreValue, DecimalPlaces = -1, CultureInfo = CultureInfo.InvariantCulture };
            ((ISupportInitialize)numeric).BeginInit(); numeric.SetBinding(UpDownBase<double?>.ValueProperty, ValueBinding(item)); ((ISupportInitialize)numeric).EndInit();
            // Text is also bound to the field, so typed input goes straight to the field's Text,
            // as it does for the other editors.
            numeric.SetBinding(InputBase.TextProperty, FieldBinding(field)); editor = numeric;
        }
        else if (field.Definition.Type == typeof(int?))
        {
            var numeric = new IntegerUpDown { AllowEmpty = true, InvalidInputBehavior = NumberInvalidInputBehavior.RestoreValue, CultureInfo = CultureInfo.InvariantCulture };
            ((ISupportInitialize)numeric).BeginInit(); numeric.SetBinding(UpDownBase<int?>.ValueProperty, ValueBinding(item)); ((ISupportInitialize)numeric).EndInit();
            numeric.SetBinding(InputBase.TextProperty, FieldBinding(field)); editor = numeric;
        }
        else
        {
            var text = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
            text.SetResourceReference(StyleProperty, "Alrato.UI.TextBox");
            // Notes fields get a multi-line, wrapping box that grows from 54 to 130 units before
            // it scrolls.
            if (field.IsNotes) { text.MinHeight = 54; text.MaxHeight = 130; text.AcceptsReturn = true; text.TextWrapping = TextWrapping.Wrap; text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; }
            text.SetBinding(TextBox.TextProperty, FieldBinding(field)); editor = text;
        }
        if (field.Definition.Type == typeof(double?) || field.Definition.Type == typeof(int?))
        { editor.MinWidth = MinimumNumericEditorWidth; editor.MaxWidth = 170; editor.HorizontalAlignment = HorizontalAlignment.Left; }
        if (compact)
        {
            editor.MinHeight = field.IsNotes ? 44 : 24;
            if (editor is TextBox textEditor) textEditor.Padding = new(6, 2, 6, 2);
        }
        // Joins the non-empty parts among label, input hint and hint with new lines; e.g. label
        // "Width", empty input hint and hint "mm" give two lines.
        editor.ToolTip = string.Join(Environment.NewLine, new[] { field.Label, field.InputHint, field.Hint }.Where(value => value.Length > 0));
        return editor;
    }

    /// <summary>
    /// Makes a set of fields look like an object with one property per field, so the property grid
    /// can show it through ICustomTypeDescriptor.
    /// </summary>
    private sealed class FieldBag
        : ICustomTypeDescriptor, IDisposable
    {
        private readonly PropertyDescriptorCollection _properties;
        private readonly AttributeCollection _attributes;
        private readonly Dictionary<string, ResourceEditorField> _fields;

        public FieldBag(ResourcePropertySession session, IEnumerable<ResourceEditorFieldGroup> groups)
        {
            // The groups are materialized once because they are enumerated three times below.
            var collected = groups.ToList();
            // Keys come from session.Key; two fields with the same key make ToDictionary throw.
            _fields = collected.SelectMany(group => group.Fields).ToDictionary(session.Key);
            // The order index runs across all groups in sequence, so the second group's first
            // field continues the numbering of the first.
            _properties = new(collected.SelectMany(group => group.Fields).Select((field, index) => (PropertyDescriptor)new FieldProperty(this, session.Key(field), field, index)).ToArray());
            // Category order follows group position, with the group label as the category name.
            _attributes = new(collected.Select((group, index) => (Attribute)new CategoryOrderAttribute(group.Label, index)).ToArray());
        }

        public void Dispose() { foreach (FieldProperty property in _properties) property.Dispose(); }

        /// <summary>
        /// Throws KeyNotFoundException for a name that is not in this bag.
        /// </summary>
        public ResourceEditorField Field(string name) => _fields[name];

        public AttributeCollection GetAttributes() => _attributes;
        /// <summary>
        /// Fixed display names are returned for the class and the component.
        /// </summary>
        public string GetClassName() => "资料属性";
        public string GetComponentName() => "资料属性";
        public TypeConverter GetConverter() => new();
        /// <summary>
        /// No default event, default property or editor is offered; callers receive null.
        /// </summary>
        public EventDescriptor GetDefaultEvent() => null!;
        public PropertyDescriptor GetDefaultProperty() => null!;
        public object GetEditor(Type type) => null!;
        public EventDescriptorCollection GetEvents() => EventDescriptorCollection.Empty;
        public EventDescriptorCollection GetEvents(Attribute[] attributes) => EventDescriptorCollection.Empty;
        public PropertyDescriptorCollection GetProperties() => _properties;
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes) => _properties;
        /// <summary>
        /// Every descriptor belongs to this bag, so the bag itself is the owner.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor descriptor) => this;
    }

    /// <summary>
    /// One grid property per field, whose value is parsed from and written back to the field's
    /// Text.
    /// </summary>
    private sealed class FieldProperty
        : PropertyDescriptor, IDisposable
    {
        private readonly FieldBag _owner;
        private readonly ResourceEditorField _field;
        /// <summary>
        /// The last value parsed successfully; GetValue falls back to it when the current Text
        /// fails to parse.
        /// </summary>
        private object? _accepted;

        public FieldProperty(FieldBag owner, string key, ResourceEditorField field, int order) : base(key, [new DisplayNameAttribute(field.Label), new CategoryAttribute(field.Definition.Group), new DescriptionAttribute(field.InputHint), new PropertyOrderAttribute(order)])
        {
            _owner = owner; _field = field;
            // Parsing once here fills _accepted before the grid reads the property.
            GetValue(owner);
            field.PropertyChanged += FieldChanged;
        }

        /// <summary>
        /// Turns Text changes into ValueChanged notifications so the grid refreshes the property.
        /// </summary>
        private void FieldChanged(object? sender, PropertyChangedEventArgs args) { if (args.PropertyName == nameof(ResourceEditorField.Text)) OnValueChanged(_owner, EventArgs.Empty); }
        public void Dispose() => _field.PropertyChanged -= FieldChanged;

        public override Type ComponentType => typeof(FieldBag);
        public override Type PropertyType => _field.Definition.Type;
        public override bool IsReadOnly => false;
        public override bool SupportsChangeEvents => true;
        /// <summary>
        /// Parses Text with the definition's parser. A JSON null gives null; bool, int and double
        /// come from the matching JsonElement getter; any other type returns Text unchanged. When
        /// ParseText throws a ResourceContractException, the previous accepted value is returned.
        /// </summary>
        public override object? GetValue(object? component)
        {
            var raw = ((FieldBag)component!).Field(Name);
            try
            {
                var json = raw.Definition.ParseText(raw.Text);
                if (json.ValueKind == JsonValueKind.Null) _accepted = null;
                else
                {
                    var type = Nullable.GetUnderlyingType(PropertyType) ?? PropertyType;
                    if (type == typeof(bool)) _accepted = json.GetBoolean();
                    else if (type == typeof(int)) _accepted = json.GetInt32();
                    else if (type == typeof(double)) _accepted = json.GetDouble();
                    else _accepted = raw.Text;
                }
            }
            catch (ResourceContractException) { }
            return _accepted;
        }
        public override void SetValue(object? component, object? value)
        {
            // An equal value leaves Text untouched, which avoids a needless change notification.
            // For example, setting 3 while Text already parses to 3 writes nothing.
            if (Equals(GetValue(component), value)) return;
            var raw = ((FieldBag)component!).Field(Name);
            // Null clears the text, and a bool becomes one of two fixed words. Anything else is
            // formatted with the invariant culture, so 2.5 becomes "2.5" whatever the UI culture.
            raw.Text = value switch { null => string.Empty, bool boolean => boolean ? "是" : "否", _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty };
        }
        /// <summary>
        /// Reset is not supported and values are never serialized, so the grid offers no reset and
        /// marks no value as changed from a default.
        /// </summary>
        public override bool CanResetValue(object? component) => false;
        public override void ResetValue(object? component) { }
        public override bool ShouldSerializeValue(object? component) => false;
    }
}
