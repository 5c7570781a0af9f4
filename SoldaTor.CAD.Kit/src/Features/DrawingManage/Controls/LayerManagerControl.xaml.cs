/*
 * Code-behind for the layer grid, opening AutoCAD dialogs to edit line weight and colour.
 * Double-clicking the text box named LineWeight opens the line-weight dialog and writes the chosen
 * weight's short name into that box. Pressing on a colour panel opens the colour dialog on the
 * layer's current index and stores the new index in the layer's LayerColor. Both dialogs are
 * modal, and cancelling either one leaves the value unchanged.
 */
using System.Globalization;
using SoldaTor.CAD.Kit.Features.LayerManage.Models;
using SoldaTor.CAD.Kit.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows;
using SoldaTor.CAD.Common.LayerManage.Utils;
using WF = System.Windows.Forms;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Controls
{
    public partial class LayerManagerControl : LtCadContentControl
    {
        public LayerManagerControl()
        {
            Utils.AcadSubWindowUtils.SetTheme(this);
            InitializeComponent();

            LayerDataGrid.Columns[0].Visibility = Visibility.Collapsed; // 隐藏第一列文本列
        }


        private void TextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            // Only the box with this name opens a dialog; double-clicks on other text boxes fall
            // through without effect.
            if (textBox.Name == "LineWeight")
            {
                LineWeightDialog lineWeightDlg = new LineWeightDialog();
                var getLineWeightResult = lineWeightDlg.ShowDialog();
                // LineWeightDialog reports through the WinForms DialogResult, so only OK applies a
                // value.
                if (getLineWeightResult == WF.DialogResult.OK)
                {
                    string enumName = lineWeightDlg.LineWeight.ToString();
                    // Writes the text box directly. The binding's PropertyChanged trigger pushes
                    // the converted short name back to LineWidth.
                    textBox.Text = LineWeightEnumConvert.GetSimNameFromEnumName(enumName);
                }
            }
        }

        private void WrapPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            WrapPanel wrapPanel = sender as WrapPanel;
            // Panels whose DataContext is not a LayerInfoModel are ignored.
            if (wrapPanel?.DataContext is not LayerInfoModel layer) return;

            var colorDlg = new ColorDialog();
            // 只启用索引颜色选项卡 (ACI, 0-255)
            colorDlg.SetDialogTabs(ColorDialog.ColorTabs.ACITab);
            // With ByBlock and ByLayer switched off, the dialog can only return a plain index
            // colour.
            colorDlg.IncludeByBlockByLayer = false;

            // 根据颜色代码设置对话框
            short colorCode = LayerColorIndex.TryParse(layer.LayerColor, out var code)
                ? code
                : (short)7;
            // When LayerColorIndex.TryParse rejects the stored text, the dialog opens on index 7.
            // For example, the text "abc" opens on 7.
            colorDlg.Color = Color.FromColorIndex(ColorMethod.ByAci, colorCode);

            // 显示对话框
            var getColorResult = colorDlg.ShowDialog();
            if (getColorResult == WF.DialogResult.OK)
            {
                // The index is stored as invariant-culture digits. Picking index 1 stores "1".
                layer.LayerColor = colorDlg.Color.ColorIndex.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
