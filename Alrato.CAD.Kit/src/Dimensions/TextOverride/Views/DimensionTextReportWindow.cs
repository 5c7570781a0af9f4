/*
 * Shows the dimension-text report in a themed window bound to the view model. In reset mode it
 * shows the approval column. A confirmed reset copies the ticked keys into ApprovedKeys and closes
 * the dialog with a true result.
 */
namespace Alrato.CAD.Kit.Dimensions.TextOverride.Views;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Alrato.CAD.Kit.Dimensions.TextOverride.Models;
using Alrato.CAD.Kit.Dimensions.TextOverride.ViewModels;
using Alrato.UI.Wpf.Theming;
using Alrato.UI.Wpf.Windows;

internal partial class DimensionTextReportWindow : FsWindow {
	private readonly DimensionTextReportViewModel _viewModel;

	internal DimensionTextReportWindow(
		DimensionTextAuditReport report,
		bool resetMode,
		ThemeVariant theme) {
		// Theme resources are added and applied before InitializeComponent builds the markup.
		Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
		new ThemeService().Apply(this, theme);
		InitializeComponent();
		_viewModel = new DimensionTextReportViewModel(report, resetMode);
		DataContext = _viewModel;
		ApprovalColumn.Visibility = resetMode ? Visibility.Visible : Visibility.Collapsed;
		// The first row is selected only when the filtered view has rows.
		if (!ReportGrid.Items.IsEmpty) ReportGrid.SelectedIndex = 0;
	}

	internal string[] ApprovedKeys { get; private set; } = Array.Empty<string>();

	/// <summary>
	/// This is the only place ApprovedKeys is set, so a closed or cancelled dialog leaves it as the
	/// empty array.
	/// </summary>
	private void ConfirmReset(object sender, RoutedEventArgs args) {
		string[] keys = _viewModel.GetApprovedKeys();
		// With nothing ticked, no prompt appears and the window stays open.
		if (keys.Length == 0) return;
		MessageBoxResult answer = MessageBox.Show(this,
			$"将清空 {keys.Length} 个已勾选标注的文字覆盖。前后缀、公差、说明和隐藏文字设置随该覆盖清除，显示按现有标注样式重新生成。",
			"确认覆盖复位",
			MessageBoxButton.OKCancel,
			MessageBoxImage.Warning,
			MessageBoxResult.Cancel);
		// Cancel is the prompt's default button, so any answer other than OK keeps the window open
		// and changes nothing.
		if (answer != MessageBoxResult.OK) return;
		ApprovedKeys = keys;
		DialogResult = true;
	}
}
