/*
 * Startup splash window bound to a StartupViewModel that exposes FirstFrame, a task completed once
 * the window first renders. Closing it without CompleteAndClose runs the view model's exit
 * command. Closing always tries to cancel FirstFrame.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SoldaTor.Client.Services;
using SoldaTor.Client.ViewModels;

namespace SoldaTor.Client.Views
{
    public partial class StartupWindow : Window
    {
        private bool _completed;
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting code from running inline inside the
        /// ContentRendered handler or OnClosed.
        /// </summary>
        private readonly TaskCompletionSource<bool> _firstFrame = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public StartupWindow(StartupViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            ApplyAppearance(ThemeService.ResolveIsDark(ThemeMode.FollowSystem));
            ContentRendered += (_, _) => _firstFrame.TrySetResult(true);
        }

        public Task FirstFrame => _firstFrame.Task;

        public void ApplyAppearance(bool isDark)
        {
            SetBrush("Surface", isDark ? "#2D2D2D" : "#FFFFFF");
            SetBrush("Text", isDark ? "#FFFFFF" : "#1A1A1A");
            SetBrush("Muted", isDark ? "#B8B8B8" : "#616161");
            SetBrush("Border", isDark ? "#3D3D3D" : "#E5E7EB");
            SetBrush("Subtle", isDark ? "#383838" : "#F3F3F3");
            SetBrush("Accent", isDark ? "#60CDFF" : "#0078D4");
        }


        public void CompleteAndClose()
        {
            // This must be set before Close so that OnClosed treats the close as normal and skips
            // the exit command.
            _completed = true;
            Close();
        }

        private void SetBrush(string name, string color)
        {
            // Keys are "Lt.Client.Startup." plus the name, e.g. "Lt.Client.Startup.Accent", and
            // the hex text is parsed on every call.
            Resources["Lt.Client.Startup." + name] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (!_completed && DataContext is StartupViewModel vm)
            {
                vm.ExitCommand.Execute(null);
            }

            // This has no effect once the first frame has rendered, so awaiting FirstFrame throws
            // only if the window closes before rendering.
            _firstFrame.TrySetCanceled();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
