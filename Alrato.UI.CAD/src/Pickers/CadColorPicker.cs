/*
 * Holds options for a colour dialog and a lineweight dialog, and defines a button that starts a
 * pick in a CAD viewport through an ICadViewportPicker and reports the result through
 * PickCompleted. A pick runs from PerformPick to a completion callback that may arrive on another
 * thread. A generation counter, bumped on Unloaded and DataContextChanged, lets the button drop
 * results from picks started in an earlier state. PerformPick refuses to start while IsPicking is
 * set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Alrato.UI.CAD.Pickers
{
    /// <summary>
    /// 表示对话框颜色选择器的创建选项。
    /// </summary>
    public sealed class CadColorPickerOptions
    {
        public bool AllowByLayerByBlock { get; set; } = true;
        public bool AllowTrueColor { get; set; } = true;
        public Values.CadColorValue? InitialColor { get; set; }
        public IntPtr OwnerWindowHandle { get; set; }
    }

    /// <summary>
    /// 表示对话框线宽选择器的创建选项。
    /// </summary>
    public sealed class CadLineweightPickerOptions
    {
        public bool AllowByLayerByBlock { get; set; } = true;
        public Values.CadLineweightValue? InitialLineweight { get; set; }
        public IntPtr OwnerWindowHandle { get; set; }
    }

    /// <summary>
    /// 表示现代化的 CAD 视口拾取按钮。
    /// </summary>
    public sealed class CadPickButton : Button
    {
        public static readonly DependencyProperty PickModeProperty =
            DependencyProperty.Register(nameof(PickMode), typeof(CadPickMode), typeof(CadPickButton), new PropertyMetadata(CadPickMode.Point));

        public static readonly DependencyProperty ShowIconProperty =
            DependencyProperty.Register(nameof(ShowIcon), typeof(bool), typeof(CadPickButton), new PropertyMetadata(true));

        /// <summary>
        /// Incremented whenever the button is unloaded or its DataContext changes. Each pick
        /// remembers the value it started with, and a mismatch marks that pick as stale.
        /// </summary>
        private int _generation;

        public CadPickButton()
        {
            // The text is shown by the ContentPresenter in the icon template, beside the image.
            Content = "拾取";
            SetCurrentValue(ContentTemplateProperty, CreateIconTemplate());
            ToolTip = "在 CAD 视口中拾取";
            Unloaded += (_, _) =>
            {
                _generation++;
                // IsPicking is cleared here because a stale pick's completion returns before it
                // would reset the flag.
                IsPicking = false;
            };
            DataContextChanged += (_, _) =>
            {
                _generation++;
                IsPicking = false;
            };
        }

        public CadPickMode PickMode
        {
            get => (CadPickMode)GetValue(PickModeProperty);
            set => SetValue(PickModeProperty, value);
        }

        public ICadViewportPicker? ViewportPicker { get; set; }
        public Func<bool>? IsContextValid { get; set; }
        public string PromptMessage { get; set; } = "";
        public bool IsPicking { get; private set; }
        public bool ShowIcon
        {
            get => (bool)GetValue(ShowIconProperty);
            set => SetValue(ShowIconProperty, value);
        }
        public CadViewportPickValue? PickedValue { get; private set; }
        public event EventHandler<CadPickerResult<CadViewportPickValue>>? PickCompleted;

        /// <summary>
        /// Builds a horizontal panel holding a 20 x 20 image followed by the button's content. The
        /// image looks up the enclosing CadPickButton to read PickMode and ShowIcon, so changing
        /// either one updates the template.
        /// </summary>
        private static DataTemplate CreateIconTemplate()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            var icon = new FrameworkElementFactory(typeof(Image));
            icon.SetValue(WidthProperty, 20.0);
            icon.SetValue(HeightProperty, 20.0);
            icon.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            icon.SetValue(UseLayoutRoundingProperty, true);
            icon.SetValue(SnapsToDevicePixelsProperty, true);
            icon.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding(nameof(PickMode))
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(CadPickButton), 1),
                Converter = new PickIconConverter()
            });
            // When ShowIcon is false the image collapses, so its 8 px right margin also leaves the
            // layout.
            icon.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(ShowIcon))
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(CadPickButton), 1),
                Converter = new BooleanToVisibilityConverter()
            });
            panel.AppendChild(icon);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // A binding without a path shows the templated content itself, which is the button's
            // Content.
            content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding());
            panel.AppendChild(content);
            return new DataTemplate { VisualTree = panel };
        }

        private sealed class PickIconConverter : System.Windows.Data.IValueConverter
        {
            /// <summary>
            /// Any value that is not a CadPickMode falls back to the Point icon.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => CadPickIcons.ForMode(value is CadPickMode mode ? mode : CadPickMode.Point);

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => throw new NotSupportedException();
        }

        protected override void OnClick()
        {
            base.OnClick();
            PerformPick();
        }

        public void PerformPick()
        {
            // Returns silently when the button is not loaded, is disabled, is already picking, or
            // IsContextValid reports false. A null IsContextValid counts as valid.
            if (!IsLoaded || !IsEnabled || IsPicking || IsContextValid?.Invoke() == false) return;
            // Captured so the completion and the validity callback can tell whether the button has
            // been unloaded or rebound since the pick began.
            int generation = _generation;
            // Shared by every route into Complete so only the first result counts. For example, if
            // BeginPick reports a result and then throws, the failure from the catch is ignored.
            bool completed = false;
            IsPicking = true;
            try
            {
                if (ViewportPicker == null)
                {
                    Complete(CadPickerResult<CadViewportPickValue>.Failed("尚未配置 CAD 命令拾取服务。"));
                    return;
                }
                // The lambda lets the picker ask at any time whether this pick is still wanted;
                // Complete is passed as the result callback.
                ViewportPicker.BeginPick(PickMode, PromptMessage, Window.GetWindow(this), () => generation == _generation && IsLoaded && IsContextValid?.Invoke() != false, Complete);
            }
            catch (Exception ex)
            {
                Complete(CadPickerResult<CadViewportPickValue>.Failed(ex.Message));
            }

            void Complete(CadPickerResult<CadViewportPickValue> result)
            {
                // A result from another thread is re-queued onto the button's dispatcher, so the
                // flags below are only touched on the UI thread.
                if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => Complete(result))); return; }
                if (completed) return;
                completed = true;
                // A stale pick ends here without resetting IsPicking; the flag was already
                // cleared, and a newer pick may have set it again.
                if (generation != _generation) return;
                IsPicking = false;
                // If the button has left the tree or the context is no longer valid, the result is
                // dropped without raising PickCompleted.
                if (!IsLoaded || IsContextValid?.Invoke() == false) return;
                // PickedValue changes only on a confirmed pick; any other status keeps the
                // previous value.
                if (result.Status == CadPickerStatus.Confirmed) PickedValue = result.Value;
                PickCompleted?.Invoke(this, result);
            }
        }
    }
}
