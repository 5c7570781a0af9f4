/*
 * Bindable model for one layer row. Transparency is kept as the string Transparence, and
 * TransparencyPercent is a numeric view over it that reads that string and writes a clamped,
 * rounded value back. Changing LayerColor recomputes a display name and a frozen swatch brush from
 * the colour index. Any change to Transparence also raises a change notification for
 * TransparencyPercent.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.CAD.Common.LayerManage.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

namespace SoldaTor.CAD.Kit.Features.LayerManage.Models;

[Obfuscation(Feature = "renaming", Exclude = true)]
public partial class LayerInfoModel : ObservableObject
{
    public double TransparencyPercent
    {
        // Text that is not a plain integer, such as "45.5", empty or null, reads as 0.
        get => int.TryParse(Transparence, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        set
        {
            // NaN or infinite input is ignored, which leaves Transparence unchanged.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return;

            // Clamps the value to 0–90, then rounds halves away from zero. For example, 12.5
            // becomes "13" and 95.3 becomes "90".
            var rounded = Math.Round(Math.Min(90d, Math.Max(0d, value)), MidpointRounding.AwayFromZero);
            Transparence = rounded.ToString("0", CultureInfo.InvariantCulture);
        }
    }
    [ObservableProperty]
    private SolidColorBrush _colorSelectBackground;

    [ObservableProperty]
    private string _displayLayerColor;

    [ObservableProperty]
    private string _groupName;

    [ObservableProperty]
    private string _isPlottable;

    [ObservableProperty]
    private string _layerColor;

    [ObservableProperty]
    private string _layerDescription;

    [ObservableProperty]
    private string _layerLabel;

    [ObservableProperty]
    private string _layerName;

    [ObservableProperty]
    private string _layerTag;

    [ObservableProperty]
    private string? _lineType;

    [ObservableProperty]
    private List<string> _lineTypeList = [];

    [ObservableProperty]
    private string _lineWidth;

    [ObservableProperty]
    private string _transparence;

    public LayerInfoModel()
    {
        // The line type choices are the names of the Linetype enum.
        LineTypeList = Enum.GetNames(typeof(Linetype)).ToList();
    }

    /// <summary>
    /// 设置图层颜色
    /// </summary>
    partial void OnLayerColorChanged(string? value)
    {
        // When the text does not parse as a colour index, the raw text is shown and the swatch is
        // cleared.
        if (!LayerColorIndex.TryParse(value, out var colorIndex))
        {
            DisplayLayerColor = value;
            ColorSelectBackground = null;
            return;
        }

        // If the index has no named CadColorEnum member, the raw text is used as the display name.
        DisplayLayerColor = Enum.GetName(typeof(CadColorEnum), (int)colorIndex) ?? value;

        var color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
        // The ACI index is converted to its ARGB value for the swatch brush. Freezing the brush
        // makes it immutable.
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.ColorValue.A, color.ColorValue.R, color.ColorValue.G, color.ColorValue.B));
        brush.Freeze();
        ColorSelectBackground = brush;
    }

    partial void OnTransparenceChanged(string value)
    {
        // TransparencyPercent is derived from Transparence and has no backing field, so its
        // notification has to be raised here.
        OnPropertyChanged(nameof(TransparencyPercent));
    }
}
