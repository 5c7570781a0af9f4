/*
 * Update dialog whose cancel button text and style depend on whether the update is mandatory.
 */
using System.Windows;

namespace SoldaTor.Client.Views
{
    internal partial class UpdateCadBlockWindow : Window
    {
        public UpdateCadBlockWindow(bool mandatory)
        {
            InitializeComponent();
            CancelButton.Content = mandatory ? "退出客户端" : "取消更新";
            if (mandatory)
            {
                CancelButton.SetResourceReference(StyleProperty, "Lt.Client.DangerButton");
            }
        }

        private void Recheck_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog then
            // returns true.
            DialogResult = true;
        }
    }
}
