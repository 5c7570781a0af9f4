/*
 * Code-behind for the palette's WPF control, which applies the CAD light or dark theme, binds to
 * the view model and routes Escape to an editor-defined escape command. Escape arrives either as a
 * WPF PreviewKeyDown or through the internal TryHandleEscape called by the host. Both paths share
 * one handler that runs the command and then closes a ComboBox drop-down. After the apply button
 * is clicked, focus is taken back when the session reports an error and discarding is still
 * possible.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;
using SoldaTor.CAD.Kit.Utils;
using CommunityToolkit.Mvvm.Messaging;
using SoldaTor.UI.Wpf.Theming;
using System.Windows.Threading;
using Media = System.Windows.Media;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public partial class PropertyPaletteControl : UserControl
    {

        public PropertyPaletteViewModel Vm { get; }

        public PropertyPaletteControl(PropertyPaletteViewModel viewModel)
        {
            InitializeComponent();

            // Dark is used only when the CAD config both allows a dark theme and reports the
            // current theme as dark; otherwise the theme is light.
            var isDark = CadThemeConfig.AllowDarkTheme && CadThemeConfig.CurrentThemeIsDark();
            ApplyTheme(isDark ? LtThemeVariant.Dark : LtThemeVariant.Light);
            
            DataContext = Vm = viewModel;
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// 应用属性面板主题。
        /// </summary>
        public void ApplyTheme(LtThemeVariant theme)
        {
            var themeService = new LtThemeService();
            themeService.Apply(this, theme);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }
            // The event is marked handled only when the command ran, which leaves Escape to other
            // handlers when there is nothing to cancel.
            e.Handled = TryHandleEscape(e.OriginalSource as DependencyObject, "WPF.PreviewKeyDown");
        }

        internal bool TryHandleEscape()
        {
            // The host path has no event source, so the element holding keyboard focus is used as
            // the source.
            return TryHandleEscape(Keyboard.FocusedElement as DependencyObject, "WinForms.ElementHost");
        }

        private void OnApplyButtonClick(object sender, RoutedEventArgs e)
        {
            // The check is queued at ContextIdle so it runs only after the dispatcher has
            // processed higher-priority work queued by the click.
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.ContextIdle,
                new Action(RestoreFocusAfterFailedApply));
        }

        private void RestoreFocusAfterFailedApply()
        {
            if (Vm.Session?.ErrorMessage == null
                || !Vm.DiscardCommand.CanExecute(null))
            {
                return;
            }

            // Focus is called only when keyboard focus is not already inside the control, so later
            // key presses reach PreviewKeyDown again.
            _ = IsKeyboardFocusWithin || Focus();
        }

        private bool TryHandleEscape(DependencyObject source, string route)
        {
            // The source is passed to PropertyEditorBehavior before the escape command is looked
            // up on this control.
            PropertyEditorBehavior.SynchronizeEscapeSource(source);
            var command = PropertyEditorBehavior.GetEscapeCommand(this);
            var session = Vm.Session;
            _ = session;
            if (command == null || !command.CanExecute(null))
            {
                return false;
            }

            command.Execute(null);
            // After the command runs, the code closes the drop-down of the ComboBox containing the
            // source. If there is none, it closes the first open ComboBox in this control's visual
            // tree.
            CloseComboBox(source);
            
            return true;
        }

        private void CloseComboBox(DependencyObject source)
        {
            var comboBox = FindComboBox(source) ?? FindOpenComboBox(this);
            if (comboBox == null)
            {
                return;
            }
            // SetCurrentValue changes the value without replacing any binding on IsDropDownOpen.
            comboBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
        }

        private static ComboBox FindComboBox(DependencyObject source)
        {
            while (source != null)
            {
                if (source is ComboBox comboBox)
                {
                    return comboBox;
                }

                // The walk uses the visual parent for visuals and the logical parent otherwise, so
                // non-visual content elements inside a ComboBox still lead up to it.
                source = source is Media.Visual
                    ? Media.VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }

            return null;
        }

        private static ComboBox FindOpenComboBox(DependencyObject root)
        {
            if (root is ComboBox comboBox && comboBox.IsDropDownOpen)
            {
                return comboBox;
            }

            // This is a depth-first search that returns the first open ComboBox found, or null.
            for (var index = 0; index < Media.VisualTreeHelper.GetChildrenCount(root); index++)
            {
                var child = Media.VisualTreeHelper.GetChild(root, index);
                var childComboBox = FindOpenComboBox(child);
                if (childComboBox != null)
                {
                    return childComboBox;
                }
            }

            return null;
        }
    }
}
