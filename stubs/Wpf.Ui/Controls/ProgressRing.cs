// Stand-in for Wpf.Ui.Controls.ProgressRing (Wpf.Ui is not served): drawn as the system WPF
// progress bar, which carries the same progress and indeterminate state.
namespace Wpf.Ui.Controls;

public class ProgressRing : System.Windows.Controls.ProgressBar
{
}
