using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Alrato.CAD.Kit.Layouts.Viewports.Models;

namespace Alrato.CAD.Kit.Layouts.Viewports.ViewModels;

/// <summary>
/// Draft of the viewport dialog, kept across the pick/preview loop. Text fields stay text until
/// Options() parses them; any edit after a preview drops it, so Apply needs a fresh preview.
/// </summary>
internal sealed class ViewportParameters : INotifyPropertyChanged
{
    /// <summary>Model units offered, millimetres per unit; index 0 is a drawing with no usable unit.</summary>
    internal static readonly (string Label, double Millimeters)[] ModelUnits =
        [("未声明（按毫米）", 1), ("毫米", 1), ("米", 1000), ("厘米", 10), ("英寸", 25.4)];

    internal static readonly (string Label, double Millimeters)[] PaperUnits = [("毫米", 1), ("英寸", 25.4)];

    private string _layoutName = "", _newLayoutName = "", _layerName = "0";
    private string _numerator = "1", _denominator = "50", _direction = "0", _left = "0", _bottom = "0", _gap = "0";
    private bool _newLayout, _createLayer, _locked = true;
    private int _modelUnitIndex, _paperUnitIndex, _alignMode;

    internal ViewportParameters(bool create, IReadOnlyList<ViewportLayoutInfo> layouts)
    {
        Create = create;
        Layouts = layouts ?? throw new ArgumentNullException(nameof(layouts));
        _layoutName = layouts.FirstOrDefault()?.Name ?? "";
        _newLayout = create && layouts.Count == 0;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal bool Create { get; }
    internal IReadOnlyList<ViewportLayoutInfo> Layouts { get; }
    internal string LayoutName { get => _layoutName; set => Set(ref _layoutName, value); }
    internal string NewLayoutName { get => _newLayoutName; set => Set(ref _newLayoutName, value); }
    internal bool NewLayout { get => _newLayout; set => Set(ref _newLayout, value); }
    internal string LayerName { get => _layerName; set => Set(ref _layerName, value); }
    internal bool CreateLayer { get => _createLayer; set => Set(ref _createLayer, value); }
    internal bool Locked { get => _locked; set => Set(ref _locked, value); }
    internal string Numerator { get => _numerator; set => Set(ref _numerator, value); }
    internal string Denominator { get => _denominator; set => Set(ref _denominator, value); }
    internal string Direction { get => _direction; set => Set(ref _direction, value); }
    internal string Left { get => _left; set => Set(ref _left, value); }
    internal string Bottom { get => _bottom; set => Set(ref _bottom, value); }
    internal string Gap { get => _gap; set => Set(ref _gap, value); }
    internal int ModelUnitIndex { get => _modelUnitIndex; set => Set(ref _modelUnitIndex, value); }
    internal int PaperUnitIndex { get => _paperUnitIndex; set => Set(ref _paperUnitIndex, value); }
    /// <summary>0 moves by one point pair, 1 aligns by two pairs, 2 only sets the scale.</summary>
    internal int AlignMode { get => _alignMode; set => Set(ref _alignMode, value); }

    internal double ModelUnit => ModelUnits[ModelUnitIndex].Millimeters;
    internal double PaperUnit => PaperUnits[PaperUnitIndex].Millimeters;
    internal string TargetLayout => NewLayout ? NewLayoutName.Trim() : LayoutName;

    internal string ContextText { get; private set; } = "";
    internal string PreviewText { get; private set; } = "";
    internal string ErrorText { get; private set; } = "";
    internal bool CanApply { get; private set; }

    internal void SetContext(string text) => ContextText = text;

    internal void SetPreview(string text)
    {
        PreviewText = text;
        ErrorText = "";
        CanApply = true;
    }

    internal void Error(string message)
    {
        ErrorText = message;
        PreviewText = "";
        CanApply = false;
    }

    /// <summary>Takes the paper unit of an existing layout (1 mm or 25.4 inch).</summary>
    internal void UseLayoutPaperUnit(double millimetersPerUnit)
    {
        var index = Array.FindIndex(PaperUnits, unit => unit.Millimeters == millimetersPerUnit);
        if (index < 0) throw new InvalidOperationException("布局纸面单位不是毫米或英寸。");
        PaperUnitIndex = index;
    }

    internal ViewportCreateOptions Options() => new()
    {
        ModelMillimetersPerUnit = ModelUnit,
        PaperMillimetersPerUnit = PaperUnit,
        ScaleNumerator = Parse(Numerator, "比例分子"),
        ScaleDenominator = Parse(Denominator, "比例分母"),
        DirectionAngle = Parse(Direction, "视图方向角") * Math.PI / 180,
        LowerLeft = new ViewportPoint(Parse(Left, "纸面左下 X"), Parse(Bottom, "纸面左下 Y")),
        Gap = Parse(Gap, "视口间距"),
    };

    internal ViewportWriteOptions WriteOptions() => new()
    {
        LayerName = LayerName.Trim(),
        CreateLayer = CreateLayer,
        Locked = Locked,
    };

    /// <summary>A finite number in invariant culture; anything else names the field in the error.</summary>
    internal static double Parse(string text, string label)
    {
        if (!double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentException(label + "必须是有限数字。");
        return value;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        CanApply = false;
        PreviewText = "";
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
