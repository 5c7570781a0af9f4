/*
 * Modal dialog that collects the settings for one dimension-creation page. The constructor uses
 * the page and its flags to decide which panels are visible. It fills the choice lists and wires
 * change events last, so RefreshFields runs once on purpose rather than once per initial value.
 * RefreshFields then shows or hides the dependent panels as the choices change. Accept checks only
 * the visible inputs and stops at the first failure through Reject. If every check passes, Accept
 * builds Parameters and sets DialogResult; otherwise Parameters stays null.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Alrato.CAD.Kit.Dimensions.Creation.Interaction;
using Alrato.UI.CAD.DimStyles;
using Alrato.UI.Wpf.Theming;
using Alrato.UI.Wpf.Windows;
using Wpf.Ui.Controls;
using CreationDirection = Alrato.CAD.Kit.Dimensions.Creation.Models.CreationDirection;
using CurveDimensionKind = Alrato.CAD.Kit.Dimensions.Creation.Models.CurveDimensionKind;

namespace Alrato.CAD.Kit.Dimensions.Creation.Views;

/// <summary>
/// 新建标注使用的模式参数窗口。页面职责由构造参数固定。
/// </summary>
internal partial class CreationParametersWindow : FsWindow
{
    /// <summary>角度输入固定表示度，与标注几何角约定和单位标准无关。</summary>
    private const double RadiansPerDegree = Math.PI / 180.0;

    /// <summary>
    /// Kept so that RefreshFields can still decide whether the distance panel shows after
    /// construction.
    /// </summary>
    private readonly CreationParameterPage _page;

    internal CreationParametersWindow(
        CreationParameterPage page, ParameterSnapshot snapshot, string? summary,
        bool chooseRangeSide, bool hasArcs, ThemeVariant theme)
    {
        InitializeComponent();
        new ThemeService().Apply(this, theme);
        _page = page;
        // The default arm covers every page not listed above, giving it the range-edges title.
        Title = page switch
        {
            CreationParameterPage.Continuous => "连续标注参数",
            CreationParameterPage.LineCurve or CreationParameterPage.RoundCurve => "单对象标注参数",
            CreationParameterPage.Objects => "对象投影标注参数",
            CreationParameterPage.CrossingStyle => "有限交线标注样式",
            CreationParameterPage.CrossingTotal => "有限交线标注总尺寸",
            CreationParameterPage.RangeSource => "范围标注来源和样式",
            _ => "范围标注直边和偏置侧"
        };
        ContextText.Text = summary ?? "";
        ContextText.Visibility = Visible(summary is not null);

        KindPanel.Visibility = Visible(page is CreationParameterPage.Continuous or CreationParameterPage.LineCurve
            or CreationParameterPage.RoundCurve);
        // Kind is filled and set to index 0 even when KindPanel is hidden. Accept can therefore
        // always cast SelectedValue. On hidden pages that value is Projection.
        Kind.ItemsSource = page == CreationParameterPage.RoundCurve ? RoundKinds : LineKinds;
        Kind.SelectedIndex = 0;
        Direction.ItemsSource = Directions;
        Direction.SelectedIndex = 0;
        if (page is CreationParameterPage.Continuous or CreationParameterPage.LineCurve)
        {
            // Angle precision is only configured for pages whose kind list offers Projection with
            // an angle direction.
            AngleInput.DecimalPlaces = snapshot.AnglePrecision;
            AngleInput.Value = 0;
        }

        StylePanel.Visibility = Visible(snapshot.CurrentStyle is not null);
        CurrentStyle.Text = snapshot.CurrentStyle ?? "";
        // 样式枚举在调用创建页面前完成；页面加载时不得再读取当前图形数据库。
        NamedStyle.SnapshotProvider = new FixedStyles(snapshot.Styles);
        StyleMode.SelectedIndex = 0;
        RangeSourcePanel.Visibility = Visible(page == CreationParameterPage.RangeSource);
        IncludeRadii.Visibility = Visible(page == CreationParameterPage.Objects);
        IncludeTotal.Visibility = Visible(page == CreationParameterPage.CrossingTotal);
        RangeSidePanel.Visibility = Visible(chooseRangeSide);
        AllowStraightEdges.Visibility = Visible(hasArcs);
        if (page is CreationParameterPage.Objects or CreationParameterPage.CrossingTotal)
        {
            // Unit and precision are only set on the two pages where DistancePanel can appear.
            // Objects always shows it; CrossingTotal shows it only while IncludeTotal is checked.
            DistanceInput.DistanceUnit = snapshot.DistanceUnit;
            DistanceInput.DecimalPlaces = snapshot.DistancePrecision;
            DistanceLabel.Text = page == CreationParameterPage.Objects
                ? "尺寸线向外偏移（图纸单位，必须大于零）"
                : "总尺寸线向外间距（图纸单位，必须大于零）";
            // Gives the input the same accessible name as its visible label.
            AutomationProperties.SetName(DistanceInput, DistanceLabel.Text);
        }

        // 在控件已填充之后再接事件，不用初值触发字段刷新。
        StyleMode.SelectionChanged += (_, _) => RefreshFields();
        Kind.SelectionChanged += (_, _) => RefreshFields();
        Direction.SelectionChanged += (_, _) => RefreshFields();
        IncludeTotal.Checked += (_, _) => RefreshFields();
        IncludeTotal.Unchecked += (_, _) => RefreshFields();
        RefreshFields();
    }

    internal CreationParameters? Parameters { get; private set; }

    private void RefreshFields()
    {
        // Index 1 means a named style and index 0 means the current style.
        var namedStyle = StyleMode.SelectedIndex == 1;
        CurrentStyle.Visibility = Visible(!namedStyle);
        NamedStyle.Visibility = Visible(namedStyle);
        // KindPanel visibility is tested because hidden pages still carry Projection as their
        // selected kind.
        var projection = KindPanel.Visibility == Visibility.Visible &&
                         Equals(Kind.SelectedValue, CurveDimensionKind.Projection);
        DirectionPanel.Visibility = Visible(projection);
        AnglePanel.Visibility = Visible(projection && Equals(Direction.SelectedValue, CreationDirection.Angle));
        DistancePanel.Visibility = Visible(_page == CreationParameterPage.Objects ||
            (_page == CreationParameterPage.CrossingTotal && IncludeTotal.IsChecked == true));
        // Any change of choice clears a stale validation message.
        Feedback.Visibility = Visibility.Collapsed;
    }

    private void Accept(object sender, RoutedEventArgs args)
    {
        string? namedStyle = null;
        // A named style is read only in named mode. Otherwise namedStyle stays null, which stands
        // for the current style.
        if (StylePanel.Visibility == Visibility.Visible && StyleMode.SelectedIndex == 1)
        {
            // The pattern rejects a null selection as well as an item marked missing.
            if (NamedStyle.SelectedItem is not CadDimStyleItem { IsMissing: false } selected)
            {
                Reject("请选择本图纸已有的标注样式。", NamedStyle);
                return;
            }
            if (selected.IsAnnotative)
            {
                Reject("本功能只创建普通非注释性标注，请选择其他样式。", NamedStyle);
                return;
            }
            namedStyle = selected.Name;
        }
        var angle = 0.0;
        if (AnglePanel.Visibility == Visibility.Visible)
        {
            // CommitInput runs first so that typed text becomes Value. A null or non-finite value
            // is then rejected.
            if (!AngleInput.CommitInput() || AngleInput.Value is not { } degrees ||
                !Models.CreationPoint.Finite(degrees))
            {
                Reject("请输入有效的投影角度（度）。", AngleInput);
                return;
            }
            // For example, 90 degrees becomes 90 × π/180 ≈ 1.5708 radians.
            angle = degrees * RadiansPerDegree;
        }
        var offset = 0.0;
        if (DistancePanel.Visibility == Visibility.Visible)
        {
            if (!DistanceInput.CommitInput() || DistanceInput.Value is not { } distance ||
                !Models.CreationPoint.Finite(distance) || distance <= 0)
            {
                Reject(DistanceLabel.Text + "。", DistanceInput);
                return;
            }
            offset = distance;
        }
        // When arcs are present, the box must be ticked as explicit consent to skip the arc edges.
        if (AllowStraightEdges.Visibility == Visibility.Visible && AllowStraightEdges.IsChecked != true)
        {
            Reject("确认跳过弧边后才能继续。", AllowStraightEdges);
            return;
        }
        // Direction falls back to Auto whenever its panel is hidden, whatever Direction holds.
        // Selected index 1 of RangeSource and of RangeSide maps to true. Checkbox states pass
        // through even when those boxes are hidden.
        Parameters = new CreationParameters(
            (CurveDimensionKind)Kind.SelectedValue!,
            DirectionPanel.Visibility == Visibility.Visible
                ? (CreationDirection)Direction.SelectedValue! : CreationDirection.Auto, angle,
            namedStyle, offset, IncludeRadii.IsChecked == true, IncludeTotal.IsChecked == true,
            RangeSource.SelectedIndex == 1, RangeSide.SelectedIndex == 1,
            AllowStraightEdges.IsChecked == true);
        // Setting DialogResult closes a dialog shown with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    /// <summary>
    /// Leaves Parameters untouched and the dialog open, then moves keyboard focus to the field to
    /// correct.
    /// </summary>
    private void Reject(string message, IInputElement field)
    {
        Feedback.Text = message;
        Feedback.Visibility = Visibility.Visible;
        Keyboard.Focus(field);
    }

    private static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    private static readonly Option<CurveDimensionKind>[] LineKinds =
    [
        new(CurveDimensionKind.Projection, "投影到指定方向"),
        new(CurveDimensionKind.Aligned, "沿测量线段对齐（真实长度）")
    ];

    private static readonly Option<CurveDimensionKind>[] RoundKinds =
    [
        new(CurveDimensionKind.Radius, "所在圆的半径"),
        new(CurveDimensionKind.Diameter, "所在圆的直径")
    ];

    private static readonly Option<CreationDirection>[] Directions =
    [
        new(CreationDirection.Auto, "自动定向"),
        new(CreationDirection.Horizontal, "平行 UCS X 轴"),
        new(CreationDirection.Vertical, "平行 UCS Y 轴"),
        new(CreationDirection.Angle, "输入角度")
    ];

    private sealed record Option<T>(T Value, string Label);

    /// <summary>
    /// Returns the list captured when the window was built, so the style picker never reads the
    /// current drawing while the window is loading.
    /// </summary>
    private sealed class FixedStyles : ICadDimStyleSnapshotProvider
    {
        private readonly IReadOnlyList<CadDimStyleItem> _styles;
        public FixedStyles(IReadOnlyList<CadDimStyleItem> styles) => _styles = styles;
        public IReadOnlyList<CadDimStyleItem> GetDimStyles() => _styles;
    }
}
