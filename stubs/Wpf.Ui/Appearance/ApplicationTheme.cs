// Stand-in for Wpf.Ui.Appearance.ApplicationTheme (Wpf.Ui is not served): the values the parts use.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}
