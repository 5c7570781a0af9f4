/*
 * Code-behind for a WPF window bound to a StatisticsViewModel. Most handlers forward to one model
 * method, while export and labeling pass the model callbacks that show a save dialog or a
 * confirmation box. Closing is coordinated with background work: a close requested while the model
 * is busy is refused, the model is asked to cancel, and the window closes itself once IsBusy turns
 * false. EndSession instead ends the model and closes at once.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using Alrato.CAD.Kit.Statistics.Quantities.ViewModels;

namespace Alrato.CAD.Kit.Statistics.Quantities.Views
{
    internal partial class StatisticsWindow : Window
    {
        private readonly StatisticsViewModel _model;
        /// <summary>
        /// Set once by EndSession; from then on closing is never deferred and the label
        /// confirmation always answers false.
        /// </summary>
        private bool _ending;
        /// <summary>
        /// Set when a close was refused during busy work, so ModelChanged knows to finish that
        /// close later.
        /// </summary>
        private bool _closeAfterCancel;
        internal StatisticsWindow(StatisticsViewModel model, string title)
        {
            InitializeComponent();
            _model = model;
            DataContext = model;
            Title = title;
            // Tab 1 is the page SetPage uses for area, so the label section starts open only on
            // that page.
            LabelExpander.IsExpanded = model.Tab == 1;
            Loaded += LoadedWindow;
            Closing += ClosingWindow;
            Closed += ClosedWindow;
            model.PropertyChanged += ModelChanged;
        }
        private async void LoadedWindow(object sender, RoutedEventArgs args) => await _model.RefreshAsync();
        private async void CaptureLength(object sender, RoutedEventArgs args) => await _model.CaptureAsync("selected");
        private async void CaptureArea(object sender, RoutedEventArgs args) => await _model.CaptureAsync("selected");
        private async void CapturePoint(object sender, RoutedEventArgs args) => await _model.CaptureAsync("point");
        private async void CapturePolygon(object sender, RoutedEventArgs args) => await _model.CaptureAsync("polygon");
        private async void CaptureBlocks(object sender, RoutedEventArgs args) => await _model.CaptureAsync("selected");
        private async void PickReference(object sender, RoutedEventArgs args) => await _model.PickReferenceAsync();
        private void ClearReference(object sender, RoutedEventArgs args) => _model.ClearReference();
        private async void Validate(object sender, RoutedEventArgs args) => await _model.ValidateRowsAsync();
        private async void Recompute(object sender, RoutedEventArgs args) => await _model.RecomputeAsync();
        private async void Summarize(object sender, RoutedEventArgs args) => await _model.SummarizeAsync();
        private async void SelectSources(object sender, RoutedEventArgs args) => await _model.SelectAsync();
        private void Remove(object sender, RoutedEventArgs args) => _model.RemoveSelected();
        private void SelectAll(object sender, RoutedEventArgs args) => _model.SelectAll(true);
        private void ClearAll(object sender, RoutedEventArgs args) => _model.SelectAll(false);
        private void Cancel(object sender, RoutedEventArgs args) => _model.Cancel();
        private void SaveSettings(object sender, RoutedEventArgs args) => _model.SaveSettings();
        private void CloseWindow(object sender, RoutedEventArgs args) => Close();
        private void RowChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
        {
            // Shows the Detail of the selected grid row; no selection, or an item of another type,
            // clears the text.
            DetailText.Text = (sender as System.Windows.Controls.DataGrid)?.SelectedItem is QuantityRecordRow row
                ? row.Detail
                : "";
        }
        private async void Export(object sender, RoutedEventArgs args)
            => await _model.ExportAsync(() =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "导出统计报告",
                    Filter = "CSV 摘要 (*.csv)|*.csv|JSON 完整明细 (*.json)|*.json",
                    DefaultExt = ".csv",
                    AddExtension = true,
                    FileName = "统计报告-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                };
                // ShowDialog returns a nullable bool, so comparing with true turns both a
                // cancelled dialog and a null result into a null path for the model.
                return dialog.ShowDialog(this) == true ? dialog.FileName : null;
            });
        private async void Label(object sender, RoutedEventArgs args)
            => await _model.LabelAsync(texts =>
            {
                // At most five texts are previewed, each cut to 1000 characters with a marker; a
                // batch of 7 shows five and adds a note saying only the first five appear.
                var preview = string.Join("\n\n", texts.Take(5).Select(text =>
                    text.Length > 1000 ? text.Substring(0, 1000) + "\n…预览已截断" : text));
                // Returns true only on OK while the session is not ending; Cancel is the default
                // button, so a hasty Enter refuses.
                return !_ending && System.Windows.MessageBox.Show(this,
                    $"将新建 {texts.Count} 条普通文字标记。\n\n" + preview +
                    (texts.Count > 5 ? "\n\n…仅预览前 5 条" : "") +
                    "\n\n确认后逐条指定位置。任何位置取消均整批不写入；成功后可紧接一次 U 撤销。",
                    "确认统计标记", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) == MessageBoxResult.OK;
            });
        internal void SetPage(QuantityKind kind)
        {
            _model.Tab = kind == QuantityKind.Length ? 0 : kind == QuantityKind.Area ? 1 : 2;
            if (kind == QuantityKind.Area) LabelExpander.IsExpanded = true;
        }
        internal void EndSession(string reason)
        {
            // Repeated calls do nothing; the flag is set before Close so ClosingWindow lets the
            // window shut even while the model is busy.
            if (_ending) return;
            _ending = true;
            _model.End();
            Close();
        }
        private void ClosingWindow(object sender, CancelEventArgs args)
        {
            if (!_model.IsBusy || _ending) return;
            // While busy, keep the window open, remember the request and ask the model to cancel;
            // ModelChanged completes the close.
            args.Cancel = true;
            _closeAfterCancel = true;
            _model.Cancel();
        }
        private void ModelChanged(object sender, PropertyChangedEventArgs args)
        {
            // Close is queued on the dispatcher instead of being called inside the change
            // notification, so it runs after the model finishes raising the event.
            if (_closeAfterCancel && args.PropertyName == nameof(StatisticsViewModel.IsBusy) && !_model.IsBusy)
                Dispatcher.BeginInvoke(new Action(Close));
        }
        private void ClosedWindow(object sender, EventArgs args)
        {
            Loaded -= LoadedWindow;
            _model.PropertyChanged -= ModelChanged;
        }
        protected override void OnKeyDown(KeyEventArgs args)
        {
            base.OnKeyDown(args);
            // Escape closes unless a child control already handled it; that close still passes
            // through ClosingWindow's busy check.
            if (args.Key == Key.Escape && !args.Handled) { args.Handled = true; Close(); }
        }
    }
}
