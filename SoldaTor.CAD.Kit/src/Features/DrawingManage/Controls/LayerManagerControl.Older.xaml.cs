/*
 * Code-behind for a layer grid control that opens AutoCAD's own pickers from cells. A double-click
 * on the text box named LineWeight shows the line weight dialog, and a mouse-down on a color
 * WrapPanel shows the ACI color dialog. Each picker writes back only when OK is returned: the line
 * weight goes into the text box text, and the color goes into the row model's LayerColor string.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows;
using SoldaTor.CAD.Common.LayerManage.Utils;
using SoldaTor.CAD.Kit.Features.LayerManage.Models;
using SoldaTor.CAD.Kit.Utils;
using System.Globalization;
using Application = System.Windows.Application;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Controls;

public partial class LayerManagerControl
{
    public LayerManagerControl()
    {
        // 不使用样式，直接用代码设置主题
        AcadSubWindowUtils.SetTheme(this);
        InitializeComponent();
        LayerDataGrid.Columns[0].Visibility = System.Windows.Visibility.Collapsed; //删除被隐藏的第一列
    }

    private void TextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var textBox = sender as TextBox;
        //如果字体是线宽，选择线宽
        if (textBox.Name == "LineWeight")
        {
            var lineWeightDialog = new LineWeightDialog();
            var dr = lineWeightDialog.ShowDialog();
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                string weight = lineWeightDialog.LineWeight.ToString();
                //防止名字不一样
                textBox.Text = LineWeightEnumConvert.GetSimNameFromEnumName(weight);
            }
        }
    }

    private void WrapPanel_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var wrapPanel = sender as WrapPanel;
        if (wrapPanel is not { DataContext: LayerInfoModel model })
            return;

        //初始化颜色对话框
        var colorDialog = new ColorDialog();
        colorDialog.SetDialogTabs(ColorDialog.ColorTabs.ACITab);
        // With only the ACI tab and no ByBlock or ByLayer entries, the result is an index from the
        // ACI palette.
        colorDialog.IncludeByBlockByLayer = false;
        // 从 LayerColor 字符串解析颜色索引（统一入口）
        short colorIndex = LayerColorIndex.TryParse(model.LayerColor, out short parsedIndex) ? parsedIndex : (short)7;

        // For example, LayerColor "3" opens the dialog preset to ACI 3, and a value that cannot be
        // parsed falls back to 7.
        colorDialog.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
        var dr = colorDialog.ShowDialog();
        if (dr == System.Windows.Forms.DialogResult.OK)
        {
            // The index is stored with the invariant culture so the string stays a plain integer
            // that LayerColorIndex.TryParse can read back the next time the dialog opens.
            model.LayerColor = colorDialog.Color.ColorIndex.ToString(CultureInfo.InvariantCulture);
        }
    }
}
