/*
 * Code-behind for the settings view; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.Client.Views;

public partial class SettingsView
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
