/*
 * A WPF dialog for editing several selected hatches at once. The constructor loads a draft into
 * checkboxes and inputs, and each exit button passes an action and a draft to Finish, which stores
 * them and closes the window. The caller then reads Action, Draft, RequestedField and Patch. The
 * same window has two modes: when changedCount has a value it shows a read-only summary with
 * Revise and Apply, and otherwise the inputs are editable and Preview checks them before building
 * a patch. Capture rebuilds the draft from the controls and keeps any draft members the controls
 * don't show, such as Origin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Alrato.CAD.Kit.Hatches.Tools.Interaction;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using Alrato.UI.CAD.Hatch;
using Alrato.UI.CAD.Layers;
using Alrato.UI.Wpf.Theming;
 
namespace Alrato.CAD.Kit.Hatches.Tools.Views;
 
internal partial class HatchEditWindow : Window
{
    /// <summary>
    /// Used by FormatAngle; π/2 radians times 180/π gives 90.
    /// </summary>
    private const double DegreesPerRadian = 180D / Math.PI;
    /// <summary>
    /// Fields the user can copy from a source hatch. Order is not listed, so draw order can never
    /// be requested through PickSource.
    /// </summary>
    private static readonly IReadOnlyDictionary<HatchEditField, string> SourceFields =
        new Dictionary<HatchEditField, string>
        {
            [HatchEditField.Pattern] = "图案",
            [HatchEditField.Scale] = "比例",
            [HatchEditField.Angle] = "OCS 角度",
            [HatchEditField.Origin] = "WCS 原点",
            [HatchEditField.Layer] = "图层",
        };
    /// <summary>
    /// Holds the standard and custom pattern providers that RefreshPatternSuggestions switches
    /// between.
    /// </summary>
    private readonly HatchEditCatalog _catalog;
    internal HatchEditWindow(
        HatchEditDraft draft,
        HatchEditOriginals originals,
        HatchEditCatalog catalog,
        ICadLayerSnapshotProvider layerSnapshot,
        ThemeVariant theme,
        string? status,
        int? changedCount)
    {
        _catalog = catalog;
        // Set before the controls are filled because Capture starts from this draft and overwrites
        // only what the controls hold.
        Draft = draft;
        InitializeComponent();
        Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
        new ThemeService().Apply(this, theme);
        PatternEnabled.IsChecked = draft.Has(HatchEditField.Pattern);
        ScaleEnabled.IsChecked = draft.Has(HatchEditField.Scale);
        AngleEnabled.IsChecked = draft.Has(HatchEditField.Angle);
        OriginEnabled.IsChecked = draft.Has(HatchEditField.Origin);
        LayerEnabled.IsChecked = draft.Has(HatchEditField.Layer);
        OrderEnabled.IsChecked = draft.Has(HatchEditField.Order);
        PatternType.SelectedIndex = draft.CustomPattern ? 1 : 0;
        PatternName.Text = draft.PatternName;
        // Runs once before the handler below is attached, so the list starts filled for the
        // initial pattern type.
        RefreshPatternSuggestions();
        PatternType.SelectionChanged += (_, _) => RefreshPatternSuggestions();
        // Picking a suggestion only copies its name into PatternName, and Capture reads that text
        // box, not the list.
        PatternSuggestions.SelectionChanged += (_, _) =>
        {
            if (PatternSuggestions.SelectedItem is CadHatchPatternItem choice)
            {
                PatternName.Text = choice.Name;
            }
        };
        Scale.Value = draft.Scale;
        // Text the user typed but that was not committed overrides the displayed value, so invalid
        // input survives a round trip.
        if (draft.ScaleText is not null) Scale.Text = draft.ScaleText;
        Angle.Value = draft.Angle;
        if (draft.AngleText is not null) Angle.Text = draft.AngleText;
        // Origin has no editable control; it changes only through the PickOrigin round trip.
        Origin.Text = draft.Origin is { } point ? FormatPoint(point) : "尚未拾取";
        Layer.SnapshotProvider = layerSnapshot;
        Layer.SelectedLayerName = draft.LayerName;
        // Index 0 is Back, 1 is Front and -1 means no choice; Capture relies on the same mapping.
        Order.SelectedIndex = draft.Order switch
        {
            HatchDrawOrder.Back => 0,
            HatchDrawOrder.Front => 1,
            _ => -1,
        };
        SourceField.ItemsSource = SourceFields;
        OriginalPattern.Text = "原图案：" + originals.Pattern;
        OriginalScale.Text = "原比例：" + originals.Scale;
        OriginalAngle.Text = "原角度：" + originals.Angle;
        OriginalOrigin.Text = "原原点（OCS）：" + originals.Origin;
        OriginalLayer.Text = "原图层：" + originals.Layer;
        var preview = changedCount.HasValue;
        Fields.IsEnabled = !preview;
        PreviewButton.Visibility = preview ? Visibility.Collapsed : Visibility.Visible;
        ReviseButton.Visibility = ApplyButton.Visibility =
            preview ? Visibility.Visible : Visibility.Collapsed;
        // Lifted comparison: a null count gives false, so Apply stays disabled both in edit mode
        // and when nothing changed.
        ApplyButton.IsEnabled = changedCount > 0;
        // For example, 5 selected with changedCount 3 reports 3 to change and 2 unchanged.
        Summary.Text = preview
            ? $"已选 {originals.Count} 个填充，将修改 {changedCount} 个，未变化 {originals.Count - changedCount} 个。"
            : $"已选 {originals.Count} 个填充。";
        if (preview && draft.Has(HatchEditField.Angle) &&
            draft.Angle is { } angle)
            Summary.Text += " 授权 OCS 角度：" + FormatAngle(angle) + "。";
        // A status passed in wins; otherwise a null count falls to the discard arm and shows an
        // empty status.
        Status.Text = status ?? (changedCount switch
        {
            > 0 => "确认后应用此次已预检的修改。",
            0 => "本次没有变化，可返回调整设置。",
            _ => "",
        });
    }
 
    /// <summary>
    /// Stays Cancel unless a button calls Finish, so closing from the title bar reports Cancel.
    /// </summary>
    internal HatchEditAction Action { get; private set; } = HatchEditAction.Cancel;
    internal HatchEditDraft Draft { get; private set; }
    /// <summary>
    /// Set only by PickSource, just before it finishes.
    /// </summary>
    internal HatchEditField RequestedField { get; private set; } = HatchEditField.None;
    /// <summary>
    /// Set only when Preview passes every check.
    /// </summary>
    internal HatchEditPatch? Patch { get; private set; }
 
    private void RefreshPatternSuggestions()
    {
        // Clears the selection before swapping providers so a name from the other catalog is not
        // left selected.
        PatternSuggestions.SelectedPatternName = "";
        PatternSuggestions.SnapshotProvider = PatternType.SelectedIndex == 1
            ? _catalog.Custom
            : _catalog.Standard;
        PatternSuggestions.RefreshPatterns();
    }
 
    /// <summary>
    /// Captures the current inputs so they survive while the user picks a point in the drawing.
    /// </summary>
    private void PickOrigin(object sender, RoutedEventArgs e) =>
        Finish(HatchEditAction.PickOrigin, Capture());
 
    private void PickSource(object sender, RoutedEventArgs e)
    {
        if (SourceField.SelectedValue is not HatchEditField field)
        {
            Status.Text = "请先选择要从来源填充中提取的字段。";
            SourceField.Focus();
            return;
        }
 
        RequestedField = field;
        Finish(HatchEditAction.PickSource, Capture());
    }
 
    private void Preview(object sender, RoutedEventArgs e)
    {
        var draft = Capture();
        // The checks run in order, and only the first failing one sets its message and focus.
        if (draft.Fields == HatchEditField.None) Status.Text = "请先勾选要修改的字段。";
        else if (draft.Has(HatchEditField.Pattern) &&
                 string.IsNullOrWhiteSpace(draft.PatternName))
        {
            Status.Text = "请从图案列表选择或输入名称。";
            PatternName.Focus();
        }
        else if (draft.Has(HatchEditField.Scale) &&
                 (!Scale.CommitInput() || Scale.Value is not > 0))
        {
            Status.Text = "图案比例必须是有限正数。";
            Scale.Focus();
        }
        else if (draft.Has(HatchEditField.Angle) &&
                 (!Angle.CommitInput() || Angle.Value is null))
        {
            Status.Text = "请输入有效的 OCS 角度。";
            Angle.Focus();
        }
        else if (draft.Has(HatchEditField.Origin) && draft.Origin is null)
            Status.Text = "请在图中拾取原点。";
        else if (draft.Has(HatchEditField.Layer) &&
                 Layer.SelectedItem
                     is not CadLayerItem { IsMissing: false })
        {
            Status.Text = "请选择当前图纸中的图层。";
            Layer.Focus();
        }
        else if (draft.Has(HatchEditField.Order) && draft.Order is null)
        {
            Status.Text = "请选择置底或置顶。";
            Order.Focus();
        }
        else
        {
            // Captures again because CommitInput may have changed Scale or Angle and cleared their
            // uncommitted text.
            draft = Capture();
            Patch = draft.CreatePatch();
            Finish(HatchEditAction.Preview, draft);
        }
    }
 
    /// <summary>
    /// Revise and Apply reuse the stored draft, since the inputs are disabled in preview mode.
    /// </summary>
    private void Revise(object sender, RoutedEventArgs e) =>
        Finish(HatchEditAction.Revise, Draft);
 
    private void Apply(object sender, RoutedEventArgs e) =>
        Finish(HatchEditAction.Apply, Draft);
 
    private HatchEditDraft Capture()
    {
        var fields = HatchEditField.None;
        if (PatternEnabled.IsChecked == true) fields |= HatchEditField.Pattern;
        if (ScaleEnabled.IsChecked == true) fields |= HatchEditField.Scale;
        if (AngleEnabled.IsChecked == true) fields |= HatchEditField.Angle;
        if (OriginEnabled.IsChecked == true) fields |= HatchEditField.Origin;
        if (LayerEnabled.IsChecked == true) fields |= HatchEditField.Layer;
        if (OrderEnabled.IsChecked == true) fields |= HatchEditField.Order;
        // The `with` copy keeps Origin and any other members that the controls don't cover.
        return Draft with
        {
            Fields = fields,
            PatternName = PatternName.Text,
            CustomPattern = PatternType.SelectedIndex == 1,
            Scale = Scale.Value,
            ScaleText = Scale.HasUncommittedText ? Scale.Text : null,
            Angle = Angle.Value,
            AngleText = Angle.HasUncommittedText ? Angle.Text : null,
            LayerName = Layer.SelectedLayerName,
            Order = Order.SelectedIndex switch
            {
                0 => HatchDrawOrder.Back,
                1 => HatchDrawOrder.Front,
                _ => null,
            },
        };
    }
 
    private void Finish(HatchEditAction action, HatchEditDraft draft)
    {
        Action = action;
        Draft = draft;
        Close();
    }
 
    /// <summary>
    /// G12 with the current culture, so the decimal separator follows the user's locale.
    /// </summary>
    internal static string FormatPoint(HatchWorldPoint point) =>
        string.Format(CultureInfo.CurrentCulture, "X={0:G12}   Y={1:G12}   Z={2:G12}",
            point.X, point.Y, point.Z);
 
    /// <summary>
    /// For example, π/4 radians becomes 45°, because G12 rounds away floating-point noise in the
    /// last digits.
    /// </summary>
    internal static string FormatAngle(double radians) =>
        (radians * DegreesPerRadian).ToString("G12", CultureInfo.CurrentCulture) + "°";
}
