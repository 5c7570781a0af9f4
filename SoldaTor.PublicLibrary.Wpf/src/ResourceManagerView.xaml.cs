/*
 * Exposes the dependency properties that the resource workspace's XAML binds to: preview and
 * action content slots, an optional property-editor template, the draft badge switch, preferred
 * preview width, notice text, retry command and panel preview mode. Two read-only flags,
 * HasPreviewContent and HasPropertyEditorTemplate, are set only from the change callbacks of
 * PreviewContent and PropertyEditorTemplate, so bindings can test for them directly.
 * PreferredPreviewWidth is coerced to a bounded range or null. A change to PanelPreviewMode raises
 * a CLR event for listeners in code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// Resource maintenance workspace with a preview for DWG and panel resources.
/// </summary>
public partial class ResourceManagerView : UserControl
{
    /// <summary>
    /// Upper bound for the coerced preview width; the lower bound of 340 is written inline in the
    /// coerce callback.
    /// </summary>
    private const double MaximumPreferredPreviewWidth = 20000d;
    /// <summary>
    /// The callback sets HasPreviewContent to true only for non-null content that is not a
    /// DwgPreviewPlaceholder, so a placeholder counts as having no preview.
    /// </summary>
    public static readonly DependencyProperty PreviewContentProperty =
        DependencyProperty.Register(
            nameof(PreviewContent), typeof(object), typeof(ResourceManagerView),
            new PropertyMetadata(null, (owner, args) => ((ResourceManagerView)owner).SetValue(
                HasPreviewContentPropertyKey,
                args.NewValue is not null and not DwgPreviewPlaceholder)));

    /// <summary>
    /// The key stays private, so only this class's callbacks can write the flag; the public
    /// property below exposes it read-only for binding.
    /// </summary>
    private static readonly DependencyPropertyKey HasPreviewContentPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasPreviewContent), typeof(bool), typeof(ResourceManagerView),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasPreviewContentProperty =
        HasPreviewContentPropertyKey.DependencyProperty;

    public static readonly DependencyProperty PreviewActionsContentProperty =
        DependencyProperty.Register(
            nameof(PreviewActionsContent), typeof(object), typeof(ResourceManagerView),
            new PropertyMetadata(null));

    /// <summary>
    /// Mirrors the PreviewContent pattern: any non-null template sets HasPropertyEditorTemplate to
    /// true, and null sets it to false.
    /// </summary>
    public static readonly DependencyProperty PropertyEditorTemplateProperty =
        DependencyProperty.Register(
            nameof(PropertyEditorTemplate), typeof(DataTemplate), typeof(ResourceManagerView),
            new PropertyMetadata(null, (owner, args) => ((ResourceManagerView)owner).SetValue(
                HasPropertyEditorTemplatePropertyKey,
                args.NewValue is not null)));

    private static readonly DependencyPropertyKey
        HasPropertyEditorTemplatePropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasPropertyEditorTemplate), typeof(bool), typeof(ResourceManagerView),
            new PropertyMetadata(false));

    /// <summary>
    /// Indicates whether an editor-specific property surface is available.
    /// </summary>
    public static readonly DependencyProperty HasPropertyEditorTemplateProperty =
        HasPropertyEditorTemplatePropertyKey.DependencyProperty;

    public static readonly DependencyProperty ShowDraftSourceLabelProperty =
        DependencyProperty.Register(
            nameof(ShowDraftSourceLabel), typeof(bool), typeof(ResourceManagerView),
            new PropertyMetadata(true));

    /// <summary>
    /// The coerce callback keeps widths from 340 to 20000 inclusive and turns anything else into
    /// null. For example, 800 stays 800, 300 or 25000 become null, and NaN becomes null because
    /// both comparisons fail.
    /// </summary>
    public static readonly DependencyProperty PreferredPreviewWidthProperty =
        DependencyProperty.Register(
            nameof(PreferredPreviewWidth), typeof(double?), typeof(ResourceManagerView),
            new PropertyMetadata(null, null, (_, value) => value is double width
                && width is >= 340d and <= MaximumPreferredPreviewWidth ? width : null));

    /// <summary>
    /// The default notice applies until a caller assigns its own text.
    /// </summary>
    public static readonly DependencyProperty PreviewNoticeProperty =
        DependencyProperty.Register(
            nameof(PreviewNotice), typeof(string), typeof(ResourceManagerView),
            new PropertyMetadata("DWG 预览暂未接入；可维护属性和宿主资产。"));

    public static readonly DependencyProperty PreviewRetryCommandProperty =
        DependencyProperty.Register(
            nameof(PreviewRetryCommand), typeof(ICommand), typeof(ResourceManagerView),
            new PropertyMetadata(null));

    /// <summary>
    /// WPF calls this callback only when the effective value actually changes, so assigning the
    /// same mode twice raises PanelPreviewModeChanged once.
    /// </summary>
    public static readonly DependencyProperty PanelPreviewModeProperty =
        DependencyProperty.Register(
            nameof(PanelPreviewMode), typeof(PanelPreviewDisplayMode?),
            typeof(ResourceManagerView), new PropertyMetadata(null, (owner, _) =>
            {
                var view = (ResourceManagerView)owner;
                // The handler list is read at call time; nothing happens when no one has
                // subscribed.
                view.PanelPreviewModeChanged?.Invoke(view, EventArgs.Empty);
            }));

    public ResourceManagerView() => InitializeComponent();

    public object? PreviewContent
    {
        get => GetValue(PreviewContentProperty);
        set => SetValue(PreviewContentProperty, value);
    }

    public object? PreviewActionsContent
    {
        get => GetValue(PreviewActionsContentProperty);
        set => SetValue(PreviewActionsContentProperty, value);
    }

    /// <summary>
    /// Has no setter; its value follows PreviewContent through that property's change callback.
    /// </summary>
    public bool HasPreviewContent => (bool)GetValue(HasPreviewContentProperty);

    public DataTemplate? PropertyEditorTemplate
    {
        get => (DataTemplate?)GetValue(PropertyEditorTemplateProperty);
        set => SetValue(PropertyEditorTemplateProperty, value);
    }

    /// <summary>Whether <see cref="PropertyEditorTemplate"/> is non-null.</summary>
    public bool HasPropertyEditorTemplate =>
        (bool)GetValue(HasPropertyEditorTemplateProperty);

    /// <summary>
    /// Shows the "Draft source" badge on the property surface.
    /// </summary>
    public bool ShowDraftSourceLabel
    {
        get => (bool)GetValue(ShowDraftSourceLabelProperty);
        set => SetValue(ShowDraftSourceLabelProperty, value);
    }

    /// <summary>
    /// Width of the adjustable preview pane. Null preserves the XAML default;
    /// out-of-range values are ignored.
    /// </summary>
    public double? PreferredPreviewWidth
    {
        get => (double?)GetValue(PreferredPreviewWidthProperty);
        set => SetValue(PreferredPreviewWidthProperty, value);
    }

    /// <summary>
    /// Preview status displayed over the DWG well.
    /// </summary>
    public string PreviewNotice
    {
        get => (string)GetValue(PreviewNoticeProperty);
        set => SetValue(PreviewNoticeProperty, value);
    }

    /// <summary>
    /// Optional retry command for the current preview attempt.
    /// </summary>
    public ICommand? PreviewRetryCommand
    {
        get => (ICommand?)GetValue(PreviewRetryCommandProperty);
        set => SetValue(PreviewRetryCommandProperty, value);
    }

    /// <summary>
    /// The display mode for the most recently loaded panel preview, or null when
    /// the current preview is not a panel preview.
    /// </summary>
    public PanelPreviewDisplayMode? PanelPreviewMode
    {
        get => (PanelPreviewDisplayMode?)GetValue(PanelPreviewModeProperty);
        set => SetValue(PanelPreviewModeProperty, value);
    }

    /// <summary>Raised when the panel preview mode changes.</summary>
    public event EventHandler? PanelPreviewModeChanged;
}
