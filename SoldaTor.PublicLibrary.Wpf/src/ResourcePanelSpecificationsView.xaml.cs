/*
 * Builds the panel specification form from a ResourcePropertySession. When Session changes,
 * BindFields indexes the session's fields by definition path, for panel sessions only. It then
 * puts name and code into their hosts, fills the dimension and classification groups, and picks
 * the section fields from the panel kind. The subscription to the panel-kind field's
 * PropertyChanged exists only while the view is loaded: Loaded or BindFields attach it, and
 * Unloaded or BindFields detach it. Each Text change of that field reruns UpdateSection, and
 * Reflow sets column counts from measured widths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// Panel specification editor.
/// </summary>
public partial class ResourcePanelSpecificationsView : UserControl
{
    public static readonly DependencyProperty SessionProperty =
        DependencyProperty.Register(
            nameof(Session), typeof(ResourcePropertySession),
            typeof(ResourcePanelSpecificationsView),
            new PropertyMetadata(null, (owner, _) =>
                ((ResourcePanelSpecificationsView)owner).BindFields()));

    /// <summary>
    /// The /data/panelKind field; its Text chooses the section layout. Null when the session has no
    /// such field.
    /// </summary>
    private ResourceEditorField? _panelKind;
    /// <summary>
    /// The section kind last applied. UpdateSection does nothing while the kind is unchanged, and
    /// BindFields resets this to null so a new session always rebuilds.
    /// </summary>
    private string? _sectionKind;
    /// <summary>
    /// Column count the section grid aims for: 3 for three-field sections, otherwise 2.
    /// </summary>
    private int _sectionColumns = 2;
    private IReadOnlyDictionary<string, ResourceEditorField> _fields =
        new Dictionary<string, ResourceEditorField>();

    public ResourcePanelSpecificationsView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (_panelKind is not null)
            {
                _panelKind.PropertyChanged += PanelKindChanged;
            }
            UpdateSection();
        };
        Unloaded += (_, _) =>
        {
            if (_panelKind is not null)
            {
                _panelKind.PropertyChanged -= PanelKindChanged;
            }
        };
    }

    public ResourcePropertySession? Session
    {
        get => (ResourcePropertySession?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    private void BindFields()
    {
        if (_panelKind is not null)
        {
            _panelKind.PropertyChanged -= PanelKindChanged;
        }
        // Null or non-panel sessions give an empty map, so every SelectFields call returns an
        // empty array. ToDictionary throws if two fields share a path.
        _fields = Session?.Kind == "panel"
            ? Session.Fields.Values.ToDictionary(field => field.Definition.Path)
            : new Dictionary<string, ResourceEditorField>();
        _fields.TryGetValue("/data/panelKind", out _panelKind);
        // Subscribes here only when already loaded; otherwise the Loaded handler subscribes, which
        // keeps one handler attached.
        if (IsLoaded && _panelKind is not null)
        {
            _panelKind.PropertyChanged += PanelKindChanged;
        }

        _fields.TryGetValue("/name", out var name);
        _fields.TryGetValue("/code", out var code);
        NameField.Content = name;
        CodeField.Content = code;
        DimensionFields.ItemsSource = SelectFields(
            "/data/effectiveWidthMm", "/data/thicknessMm",
            "/data/rawMaterialWidthMm", "/data/expandWidthMm");
        ClassificationFields.ItemsSource = SelectFields(
            "/data/installationPosition", "/data/panelKind", "/data/panelType",
            "/data/profile");
        _sectionKind = null;
        UpdateSection();
    }

    /// <summary>
    /// With any fields bound, every requested path must exist, because the dictionary indexer
    /// throws on a missing key.
    /// </summary>
    private ResourceEditorField[] SelectFields(params string[] paths)
    {
        return _fields.Count == 0
            ? Array.Empty<ResourceEditorField>()
            : paths.Select(path => _fields[path]).ToArray();
    }

    private void PanelKindChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ResourceEditorField.Text))
        {
            UpdateSection();
        }
    }

    private void UpdateSection()
    {
        // Matches Text against each choice's key or value and keeps the key. Text equal to the
        // value of the "sandwich" choice yields "sandwich". No match, or no field at all, yields
        // an empty string.
        var value = _panelKind is null
            ? string.Empty
            : _panelKind.Definition.Choices.FirstOrDefault(choice =>
                choice.Key == _panelKind.Text || choice.Value == _panelKind.Text).Key
              ?? string.Empty;
        if (value == _sectionKind)
        {
            return;
        }

        _sectionKind = value;
        var sandwich = value == "sandwich";
        // Sandwich panels get three layer thicknesses and steel-bar truss decks get three profile
        // fields. Any other kind, including an empty one, gets the two profile fields.
        var fields = value switch
        {
            "sandwich" => SelectFields(
                "/data/outerThicknessMm", "/data/coreThicknessMm",
                "/data/innerThicknessMm"),
            "steelBarTrussDeck" => SelectFields(
                "/data/profileHeightMm", "/data/profilePitchMm",
                "/data/rebarDiameter"),
            _ => SelectFields("/data/profileHeightMm", "/data/profilePitchMm")
        };
        SectionTitle.Text = sandwich ? "夹芯构造" : "截面参数";
        SectionFirst.Content = fields.ElementAtOrDefault(0);
        SectionSecond.Content = fields.ElementAtOrDefault(1);
        SectionThird.Content = fields.ElementAtOrDefault(2);
        // Two-field sections collapse the third host and keep two columns.
        SectionThird.Visibility = fields.Length == 3
            ? Visibility.Visible : Visibility.Collapsed;
        _sectionColumns = fields.Length == 3 ? 3 : 2;
        Reflow();
    }

    private void Reflow(object? sender, SizeChangedEventArgs args) => Reflow();

    private void Reflow()
    {
        // Returns early while the named section grid does not exist yet.
        if (SectionFields is null)
        {
            return;
        }
        // Breakpoints are 580 for the identity row and 640 for the main groups. The dimensions
        // card gets a 10-unit right gap only when it sits beside another group.
        IdentityFields.Columns = IdentityFields.ActualWidth >= 580 ? 2 : 1;
        MainGroups.Columns = MainGroups.ActualWidth >= 640 ? 2 : 1;
        DimensionsCard.Margin = new Thickness(
            0, 0, MainGroups.Columns == 2 ? 10 : 0, 6);
        // Needs 160 per column. Three columns need at least 480; at a width of 400 the grid drops
        // straight to 1 column, not 2.
        SectionFields.Columns = SectionFields.ActualWidth >= _sectionColumns * 160
            ? _sectionColumns : 1;
    }
}
