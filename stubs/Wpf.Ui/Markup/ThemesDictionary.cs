// Stand-in for Wpf.Ui.Markup.ThemesDictionary (Wpf.Ui is not served). The stand-in controls use the
// system WPF styles, so the dictionary only records which theme was asked for.
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

public class ThemesDictionary : ResourceDictionary
{
    public ApplicationTheme Theme { get; set; }
}
