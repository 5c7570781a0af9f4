/*
 * Mirrors four password boxes into the UserProfileViewModel held in DataContext. Each change
 * handler copies its box's current Password into the matching view-model property. When
 * DataContext is null or of another type, the handlers do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using SoldaTor.Client.ViewModels;

namespace SoldaTor.Client.Views;

public partial class UserProfileControl : UserControl
{
    public UserProfileControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The values exist only in the view model after each change, so a box that never fires its
    /// change event leaves its property unset.
    /// </summary>
    private void OldPasswordBox_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserProfileViewModel vm)
            vm.OldPassword = OldPasswordBox.Password;
    }

    private void NewPasswordBox_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserProfileViewModel vm)
            vm.NewPassword = NewPasswordBox.Password;
    }

    private void ConfirmNewPasswordBox_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserProfileViewModel vm)
            vm.ConfirmNewPassword = ConfirmNewPasswordBox.Password;
    }

    private void EmailPasswordBox_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserProfileViewModel vm)
            vm.EmailPassword = EmailPasswordBox.Password;
    }
}
