/*
 * WPF user control code-behind whose constructor loads the layout defined in XAML.
 */
namespace SoldaTor.Client.Views {
    public partial class ProductLaunchView : System.Windows.Controls.UserControl {
        public ProductLaunchView() {
            InitializeComponent();
        }
    }
}
