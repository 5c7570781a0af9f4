/*
 * Modal text prompt. The caller reads DialogResult and, when it is true, InputText, which holds
 * the box's contents at the moment OK was pressed.
 */
using SoldaTor.CAD.Kit.Utils;
using SoldaTor.CAD.Kit.UI;
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.CAD.Kit.Views;

/// <summary>
/// InputDialog.xaml 的交互逻辑
/// </summary>
public partial class InputDialog : LtCadWindow
{
    /// <summary>
    /// 用户输入的内容
    /// </summary>
    public string InputText { get; private set; } = string.Empty;

    public InputDialog(string title, string prompt, string defaultValue = "")
    {
        // 必须在 InitializeComponent 之前设置，确保 DynamicResource 绑定生效
        AcadSubWindowUtils.SetTheme(this);
        InitializeComponent();

        Title = title;
        // 最大高度不超过屏幕工作区
        MaxHeight = SystemParameters.WorkArea.Height;
        // Keeps MinHeight from exceeding the new limit: a XAML MinHeight of 700 on a work area 600
        // units tall becomes 600.
        MinHeight = System.Math.Min(MinHeight, MaxHeight);
        PromptText.Text = prompt;
        InputTextBox.Text = defaultValue;

        // 选中全部文本并设置焦点
        InputTextBox.SelectAll();
        // Because all of the default text is selected, the first keystroke replaces it.
        InputTextBox.Focus();
    }

    /// <summary>
    /// 确定按钮点击
    /// </summary>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        InputText = InputTextBox.Text;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// 取消按钮点击
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // InputText stays empty on cancel.
        DialogResult = false;
        Close();
    }
}
