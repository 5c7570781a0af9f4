/*
 * Code-behind for the toolbox panel. It copies theme brushes into view-local resource keys,
 * handles the Ctrl+F, Esc and Down keys, passes category and help actions to the view model, and
 * raises events when the user starts interacting or asks for drawing focus. The tool list's scroll
 * offset is remembered per model LocationKey: BeforeResultsChanged saves the current offset and
 * ResultsChanged restores the one stored for the new key. Scrolls are queued one at a time on the
 * dispatcher at Render priority and are blocked between Suspend and Resume. The converters compute
 * layout values for the details area and look up icons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Alrato.CAD.Kit.Navigation.Toolbox.Models;
using Alrato.CAD.Kit.Navigation.Toolbox.ViewModels;
using Alrato.UI.Wpf.Theming;
using static System.Windows.Media.VisualTreeHelper;
using DependencyObject = System.Windows.DependencyObject;

namespace Alrato.CAD.Kit.Navigation.Toolbox.Views
{
    /// <summary>
    /// 工具箱面板 UI；仅 view 组件显隐/焦点/主题。
    /// </summary>
    internal partial class ToolboxView : UserControl, IDisposable
    {
        private readonly ToolboxViewModel _model;
        private readonly ThemeService _themeService = new();
        /// <summary>
        /// Null until the first ApplyTheme, so the constructor's call always applies the theme.
        /// </summary>
        private ThemeVariant? _appliedTheme;

        // 滚动持久化：按检索组合记住纵向位置。
        private readonly Dictionary<string, double> _offsets = new(StringComparer.Ordinal);
        /// <summary>
        /// Key of the current result set; it changes only in ResultsChanged, after the old key's
        /// offset has been saved.
        /// </summary>
        private string _location;
        /// <summary>
        /// The single pending deferred scroll, if any; ScheduleScroll and Suspend abort it before
        /// replacing or dropping it.
        /// </summary>
        private DispatcherOperation _scrollUpdate;
        private bool _suspended;

        internal event EventHandler InteractionStarted;
        internal event EventHandler DrawingFocusRequested;

        internal ToolboxView(ToolboxViewModel model, ThemeVariant initialTheme)
        {
            _model = model;
            _location = model.LocationKey;
            ApplyTheme(initialTheme);
            InitializeComponent();
            DataContext = model;
            model.BeforeResultsChanged += BeforeResultsChanged;
            model.ResultsChanged += ResultsChanged;
        }

        // view 主题应用：一律经 ThemeService.Apply 接主题变更。
        internal void ApplyTheme(ThemeVariant variant)
        {
            if (_appliedTheme == variant) return;
            // Apply must run first so the Alrato.UI keys read below already hold the new variant's
            // values. Each alias stores the object present at this moment, not a reference to the
            // key, so the aliases are copied again on every theme change.
            _themeService.Apply(this, variant);
            // 视图资源键不带 Alrato.UI. 前缀。
            Resources["Kit.Toolbox.Background"] = Resources["Alrato.UI.WindowBg"];
            Resources["Kit.Toolbox.Surface"] = Resources["Alrato.UI.CardBg"];
            Resources["Kit.Toolbox.Foreground"] = Resources["Alrato.UI.TextDark"];
            Resources["Kit.Toolbox.Muted"] = Resources["Alrato.UI.TextMuted"];
            Resources["Kit.Toolbox.Line"] = Resources["Alrato.UI.BorderLight"];
            Resources["Kit.Toolbox.Hover"] = Resources["Alrato.UI.ControlBackgroundHover"];
            Resources["Kit.Toolbox.Selected"] = Resources["Alrato.UI.DataGrid.SelectionBackground"];
            Resources["Kit.Toolbox.Accent"] = Resources["Alrato.UI.AccentBrush"];
            _appliedTheme = variant;
        }

        // Esc 逐级：关闭字体设置→搜索回首屏→关闭说明区→焦点回绘图区。
        internal bool HandleEscape()
        {
            // Each Esc press undoes only the first open state in this order. The method always
            // returns true, so the key is marked handled even when it only asks for drawing focus.
            if (_model.FontSettingsOpen)
            {
                _model.CloseFontSettings();
                FontSettingsButton.Focus();
            }
            else if (_model.IsSearching)
            {
                _model.Query = string.Empty;
                SearchBox.Focus();
            }
            else if (_model.DetailsOpen) _model.CloseDetails();
            else DrawingFocusRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }

        internal void Suspend()
        {
            _suspended = true;
            // The offset is saved before the pending scroll is aborted, so Resume can bring the
            // list back to where it was.
            _offsets[_location] = ToolsScroll.VerticalOffset;
            _scrollUpdate?.Abort();
            _scrollUpdate = null;
        }

        internal void Resume()
        {
            _suspended = false;
            RestoreOffset();
        }

        // Ctrl+F 聚焦搜索框并全选。
        private void OnPreviewKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ignored while suspended or when focus is outside the panel; the key is then left
                // unhandled for other handlers.
                if (_suspended || !IsKeyboardFocusWithin) return;
                bool focused = SearchBox.Focus();
                Debug.WriteLine($"[FsCadTools] Ctrl+F search box focused={focused}");
                // If the search box cannot take focus, the event stays unhandled.
                if (!focused) return;
                SearchBox.SelectAll();
                args.Handled = true;
            }
            else if (args.Key == Key.Escape)
            {
                args.Handled = HandleEscape();
            }
            else if (args.Key == Key.Down && SearchBox.IsKeyboardFocusWithin)
            {
                // 搜索框内可直接进入首个可见的命令项。
                args.Handled = true;
                // The depth-first search takes the first visible, enabled button tagged "Tool". If
                // there is none, nothing is focused, but the key is still handled.
                FindButtons(ToolsList).FirstOrDefault(
                    button => button.IsVisible && button.IsEnabled && Equals(button.Tag, "Tool"))?.Focus();
            }
        }

        /// <summary>
        /// Lazily walks the whole visual subtree depth-first and also descends into buttons, so
        /// buttons nested inside other buttons are yielded too.
        /// </summary>
        private static IEnumerable<Button> FindButtons(DependencyObject parent)
        {
            for (int i = 0; i < GetChildrenCount(parent); i++)
            {
                var child = GetChild(parent, i);
                if (child is Button button) yield return button;
                foreach (var descendant in FindButtons(child)) yield return descendant;
            }
        }

        private void OnPointerInteraction(object sender, MouseButtonEventArgs args) =>
            InteractionStarted?.Invoke(this, EventArgs.Empty);

        private void OnKeyboardInteraction(object sender, KeyboardFocusChangedEventArgs args) =>
            InteractionStarted?.Invoke(this, EventArgs.Empty);

        private void OnCategoryClick(object sender, MouseButtonEventArgs args)
        {
            // ContainerFromElement maps the clicked inner element up to its ListBoxItem; a click
            // outside any item gives null and is ignored.
            var start = ItemsControl.ContainerFromElement(
                (ListBox)sender, args.OriginalSource as DependencyObject) as ListBoxItem;
            if (start?.DataContext is ToolboxCategory category) _model.SelectedCategory = category;
        }

        private void OnCategoryKeyDown(object sender, KeyEventArgs args)
        {
            if ((args.Key == Key.Enter || args.Key == Key.Space)
                && ((ListBox)sender).SelectedItem is ToolboxCategory category)
            {
                _model.SelectedCategory = category;
                args.Handled = true;
            }
        }

        private void OnHelpClick(object sender, RoutedEventArgs args) => _model.OpenHelp();

        private void OnToolInfoClick(object sender, RoutedEventArgs args)
        {
            var button = (Button)sender;
            ScheduleScroll(() =>
            {
                // The check runs when the deferred action executes, after the model has reacted to
                // the click. It skips if help cannot be shown or the button is no longer inside
                // the tool list.
                if (!_model.CanShowHelp || !ToolsScroll.IsAncestorOf(button)) return;
                DetailsScroll.ScrollToTop();
                button.BringIntoView();
                Debug.WriteLine($"[FsCadTools] details opened for {((ToolboxTool)button.CommandParameter).Id}; list viewport={ToolsScroll.ViewportHeight:F1} DIP");
            });
        }

        /// <summary>
        /// Runs before the model swaps results, so the offset is stored under the old key.
        /// </summary>
        private void BeforeResultsChanged(object sender, EventArgs args) =>
            _offsets[_location] = ToolsScroll.VerticalOffset;

        private void ResultsChanged(object sender, EventArgs args)
        {
            _location = _model.LocationKey;
            // An unseen key scrolls to 0. For example, scroll a search to offset 300, clear the
            // query, then search the same text again: the list returns to 300.
            RestoreOffset();
        }

        private void RestoreOffset() => ScheduleScroll(() =>
        {
            ToolsScroll.ScrollToVerticalOffset(_offsets.TryGetValue(_location, out double offset) ? offset : 0d);
        });

        private void ScheduleScroll(Action update)
        {
            _scrollUpdate?.Abort();
            _scrollUpdate = null;
            // Only the latest request survives. Nothing is queued while suspended or once the
            // dispatcher is shutting down.
            if (_suspended || Dispatcher.HasShutdownStarted) return;
            _scrollUpdate = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                _scrollUpdate = null;
                // Suspend may run between queueing and execution, so the flag is checked again
                // here.
                if (!_suspended) update();
            }));
        }

        public void Dispose()
        {
            // Suspend saves the offset and cancels any pending scroll. Unsubscribing stops the
            // model's events from reaching this view.
            Suspend();
            _model.BeforeResultsChanged -= BeforeResultsChanged;
            _model.ResultsChanged -= ResultsChanged;
            DataContext = null;
        }
    }

    /// <summary>
    /// 命令点击提示处于当前命令。
    /// </summary>
    internal sealed class ToolboxClickedConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // True only for exactly two equal strings, e.g. ["Line","Line"]; nulls or other types
            // give false.
            return values.Length == 2 && values[0] is string active && values[1] is string clicked && active == clicked;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException("命令点击提示只读。");
    }

    /// <summary>
    /// 说明区保持图标和关闭按钮可见，余下空间全部交给正文区域。
    /// </summary>
    internal sealed class ToolboxDetailsHeightConverter : IMultiValueConverter
    {
        private const double MaximumHeight = 220;
        private const double HeightFraction = 0.28;
        private const double MinimumToolViewportHeight = 160;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length != 4 || values[0] is not double availableHeight
                || values[1] is not double searchHeight
                || values[2] is not double categoryTabHeight
                || values[3] is not Thickness padding)
                return 0d;

            // Example: available 600, search 40, tabs 36, padding 8+8 gives a maximum of 348;
            // 600×0.28 = 168 is below 220, so the result is 168. With available 250 the maximum is
            // -10, so Max returns 0.
            double maximum = availableHeight - searchHeight - categoryTabHeight
                - padding.Top - padding.Bottom - MinimumToolViewportHeight;
            return Math.Max(0, Math.Min(maximum, Math.Min(MaximumHeight, availableHeight * HeightFraction)));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException("说明区高度由面板尺寸计算。");
    }

    /// <summary>
    /// 底部操作只在独立底部空间充足时单独保留一行；横向工具条不按窄高度改成两行。
    /// </summary>
    internal sealed class ToolboxDetailsActionsVisibilityConverter : IValueConverter
    {
        // 正文最小高度 + 较高图标 + 关闭按钮 + 说明区内距的估算值。
        private const double MinimumHeightForFooterActions = 132;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // With a height of 100, only the instance whose parameter is "Inline" is visible. With
            // 150, or a non-double value, only the other instances are visible.
            bool placeFooterActionsBelow = value is double height && height < MinimumHeightForFooterActions;
            bool isFooter = parameter as string == "Inline";
            return placeFooterActionsBelow == isFooter ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException("说明区操作位置由可用高度决定。");
    }

    /// <summary>
    /// 按资源字典中的 key 查工具图标几何（无 key/不存在返回 Empty）。
    /// </summary>
    internal sealed class ToolboxIconConverter : IValueConverter
    {
        public System.Windows.ResourceDictionary Icons { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The ResourceDictionary indexer returns null for a missing key, so unknown keys and
            // non-string values both give Geometry.Empty.
            return value is string key && Icons[key] is System.Windows.Media.Geometry geometry
                ? geometry : System.Windows.Media.Geometry.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException("工具箱图标绑定只读。");
    }
}
