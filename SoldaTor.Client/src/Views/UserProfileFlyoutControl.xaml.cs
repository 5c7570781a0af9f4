using System.Windows.Controls;

namespace SoldaTor.Client.Views;

public partial class UserProfileFlyoutControl : UserControl
{
    /// <summary>
    /// This only loads the XAML; its bindings read the main window's view model.
    /// </summary>
    public UserProfileFlyoutControl()
    {
        InitializeComponent();
    }
}
