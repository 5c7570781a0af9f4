/*
 * Code-behind for the prefix settings view; it applies the sub-window theme, then loads its XAML.
 */
using SoldaTor.CAD.Kit.UI;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Controls
{
    public partial class PrefixConfigControl : LtCadContentControl
    {
        public PrefixConfigControl()
        {
            Utils.AcadSubWindowUtils.SetTheme(this);
            this.InitializeComponent();
        }
    }
}
