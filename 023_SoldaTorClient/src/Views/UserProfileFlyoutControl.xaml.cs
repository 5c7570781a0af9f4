using System.Windows.Controls;

namespace SoldaTor.Client.Views;

public partial class UserProfileFlyoutControl : UserControl
{
    /// <summary>
    /// This only loads the XAML, whose layout is an empty grid.
    /// </summary>
    public UserProfileFlyoutControl()
    {
        InitializeComponent();
    }
}
