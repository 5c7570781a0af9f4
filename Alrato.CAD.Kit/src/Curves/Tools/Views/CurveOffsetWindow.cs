/*
 * Collects per-level curve offset distances in one of two modes: signed distances from the source,
 * or positive increments summed into cumulative distances. Each row's Value change runs
 * UpdateLevels, which renumbers the rows, rewrites their summaries and reports whether all rows
 * are valid. Preview_Click commits pending input and revalidates with values required. In the
 * visible mode it also checks chord height and tolerance. It then checks the layer choice, builds
 * Parameters and closes, so Parameters is set only after a successful preview.
 */
using Alrato.CAD.Kit.Curves.Tools.Models;
using Alrato.UI.CAD.Layers;
using Alrato.UI.CAD.Units;
using Alrato.UI.Wpf.Editing;
using Alrato.UI.Wpf.Theming;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace Alrato.CAD.Kit.Curves.Tools.Views
{
    /// <summary>
    /// Interaction logic for CurveOffsetWindow.xaml
    /// </summary>
    internal partial class CurveOffsetWindow : Window
    {
        private readonly bool _visibleOffset;
        private readonly int _maximumLevels;
        /// <summary>
        /// Each row in this collection has OnDistanceChanged subscribed; AddRow and
        /// RemoveLevel_Click attach and detach it in pairs.
        /// </summary>
        private readonly ObservableCollection<DistanceRow> _rows = new();
 
        internal CurveOffsetWindow(bool visibleOffset, int maximumLevels,
            string defaultLayerName, IReadOnlyList<CadLayerItem> layers, ThemeVariant theme)
        {
            _visibleOffset = visibleOffset;
            _maximumLevels = maximumLevels;
            // InitializeComponent must run before the following lines, which use the named XAML
            // controls.
            InitializeComponent(); new ThemeService().Apply(this, theme);
            Title = visibleOffset ? "可视复合偏移" : "多级曲线偏移";
            DistanceExplanation.Text = visibleOffset
                ? "每级填写正增量，结果从同一可见链按累计距离偏移。例如增量 1、2 对应距离 1、3。距离、弦高和容差都使用图纸单位。"
                : "每级填写相对来源的非零有符号距离，单位为图纸长度。正负方向由曲线方向和偏移平面法向共同确定。";
            VisibleOptions.Visibility = visibleOffset ? Visibility.Visible : Visibility.Collapsed;
            UseDefaultLayer.Content = visibleOffset ? $"使用当前图层（{defaultLayerName}）" : $"沿用来源图层（{defaultLayerName}）";
            OutputLayer.SnapshotProvider = new FixedLayerSnapshot(layers);
            // The dialog starts with one level, unless maximumLevels is zero or less, in which
            // case AddRow adds nothing.
            OutputLayer.IsEnabled = false; Levels.ItemsSource = _rows; AddRow();
        }
 
        public ICadUnitConverter DistanceConverter { get; } = new LocalizedDistanceConverter();
 
        internal CurveOffsetParameters Parameters { get; private set; } = null!;
        private void OnDefaultLayerChanged(object sender, RoutedEventArgs args)
        {
            // The explicit layer picker is usable only while the default-layer box is unchecked;
            // the null check skips the update if the control field is not yet assigned.
            if (OutputLayer is not null) OutputLayer.IsEnabled = UseDefaultLayer.IsChecked != true;
        }
        private void AddLevel_Click(object sender, RoutedEventArgs args) => AddRow();
        private void AddRow()
        {
            if (_rows.Count >= _maximumLevels) return;
            var row = new DistanceRow(); row.PropertyChanged += OnDistanceChanged; _rows.Add(row); UpdateLevels();
        }
        private void RemoveLevel_Click(object sender, RoutedEventArgs args)
        {
            if (sender is not Button { DataContext: DistanceRow row }) return;
            // At least one row always remains, so the distances array is never empty.
            if (_rows.Count == 1) { Feedback.Text = "至少保留一级偏移。"; return; }
            // Detaching first keeps the removed row from triggering further validation.
            row.PropertyChanged -= OnDistanceChanged; _rows.Remove(row); UpdateLevels();
        }
        private void OnDistanceChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(DistanceRow.Value)) UpdateLevels();
        }
        /// <summary>
        /// Validity is false if any row is empty or invalid; empty rows get a blank summary unless
        /// requireValues is set. In the visible mode, increments 1 and 2 give summaries of
        /// cumulative 1 and 3. In the signed mode, 2, -2, 2 marks only the third row as a
        /// duplicate.
        /// </summary>
        private bool UpdateLevels(bool requireValues = false)
        {
            AddLevel.IsEnabled = _rows.Count < _maximumLevels;
            var distinct = new HashSet<double>(); double cumulative = 0d; bool valid = true;
            for (int i = 0; i < _rows.Count; i++)
            {
                DistanceRow row = _rows[i]; row.Index = i + 1;
                if (row.Value is not { } value) { row.Summary = requireValues ? "请填写距离。" : string.Empty; valid = false; continue; }
                if (_visibleOffset)
                {
                    double next = cumulative + value;
                    // Once a row fails, later positive rows ask for the earlier row to be fixed,
                    // because the running total no longer means anything. The next <= cumulative
                    // test catches increments too small to change a large sum, such as 1 added to
                    // 1e20.
                    if (value <= 0d) row.Summary = "增量须大于零。";
                    else if (!valid) row.Summary = "请先修正前一级。";
                    else if (!Finite(next) || next <= cumulative) row.Summary = "累计距离溢出，或增量太小。";
                    else { cumulative = next; row.Summary = $"累计 {Display(cumulative)}"; continue; }
                    // Every failing branch of the visible mode falls through to here.
                    valid = false;
                }
                else if (value == 0d) { row.Summary = "距离须为非零值。"; valid = false; }
                else if (!distinct.Add(value)) { row.Summary = "该距离与之前某一级重复。"; valid = false; }
                else { row.Summary = $"相对来源 {Display(value)}"; continue; }
            }
            return valid;
        }
        private void Preview_Click(object sender, RoutedEventArgs args)
        {
            if (!InputCommitScope.TryCommit(this)) { Feedback.Text = "请修正无法解析的输入。"; return; }
            if (!UpdateLevels(true)) { Feedback.Text = "请修正各级偏移距离。"; return; }
            // The negated pattern rejects a missing value as well as zero, negatives and NaN.
            if (_visibleOffset && (ChordHeight.Value is not > 0d || VerificationTolerance.Value is not > 0d))
            { Feedback.Text = "弦高和核验长度容差都须为有限正数。"; return; }
            // An empty layer name stands for the default-layer option.
            string layerName = string.Empty;
            if (UseDefaultLayer.IsChecked != true)
            {
                if (OutputLayer.SelectedItem is not CadLayerItem { IsLocked: false } layer) { Feedback.Text = "请选择已存在且未锁定的输出层。"; return; }
                layerName = layer.Name;
            }
            // The null-forgiving access holds because UpdateLevels(true) has just confirmed every
            // row has a value.
            var distances = _rows.Select(row => row.Value!.Value).ToArray();
            // In the signed mode, empty chord height or tolerance is passed as zero.
            Parameters = new CurveOffsetParameters(distances, layerName, DeleteSources.IsChecked == true, Direction.SelectedIndex == 0, ChordHeight.Value.GetValueOrDefault(), VerificationTolerance.Value.GetValueOrDefault());
            Close();
        }
        private sealed class FixedLayerSnapshot(IReadOnlyList<CadLayerItem> layers) : ICadLayerSnapshotProvider
        { public IReadOnlyList<CadLayerItem> GetLayersSnapshot(nint documentToken = 0) => layers; }
        /// <summary>
        /// The round-trip format keeps every digit, so displayed distances match the stored
        /// doubles.
        /// </summary>
        private static string Display(double value) => value.ToString("R", CultureInfo.CurrentCulture);
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private sealed class LocalizedDistanceConverter : ICadUnitConverter
        {
            /// <summary>
            /// Unit and precision are ignored; distances are shown as raw drawing-unit numbers.
            /// </summary>
            public string FormatDistance(double value, CadDistanceUnit unit, int precision) => CurveOffsetWindow.Display(value);
            /// <summary>
            /// Parsing that succeeds but yields NaN or infinity is still rejected.
            /// </summary>
            public bool TryParseDistance(string text, CadDistanceUnit unit, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && CurveOffsetWindow.Finite(value);
            public string FormatAngle(double radians, CadAngleUnit unit, int precision) => CadUnitFormatter.Default.FormatAngle(radians, unit, precision);
            public bool TryParseAngle(string text, CadAngleUnit unit, out double radians) => CadUnitFormatter.Default.TryParseAngle(text, unit, out radians);
        }
        public sealed class DistanceRow : INotifyPropertyChanged
        {
            private double? _value;
            private int _index;
            private string _summary = string.Empty;
            /// <summary>
            /// Events fire only on real changes. UpdateLevels sets Index and Summary, but
            /// OnDistanceChanged reacts only to Value, so validation does not recurse.
            /// </summary>
            public double? Value { get => _value; set { if (_value == value) return; _value = value; PropertyChanged?.Invoke(this, new(nameof(Value))); } }
            public int Index { get => _index; set { if (_index == value) return; _index = value; PropertyChanged?.Invoke(this, new(nameof(Index))); } }
            public string Summary { get => _summary; set { if (_summary == value) return; _summary = value; PropertyChanged?.Invoke(this, new(nameof(Summary))); } }
            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
