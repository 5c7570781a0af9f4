/*
 * Code-behind for two WPF windows: the toolsets editor, which passes picked LSP paths and icons to
 * its view model and keeps the selected layout visible, and an icon picker dialog that filters its
 * choices by text and returns the chosen id. The editor applies a picked icon to the page draft
 * only when the picker's ShowDialog returns true.
 */
using SoldaTor.OperateWizard.Resources;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace SoldaTor.OperateWizard.Toolsets;

public partial class CadToolsetsEditorWindow
{
	private readonly CadToolsetsViewModel _model;

	public CadToolsetsEditorWindow(CadToolsetsViewModel model)
	{
		_model = model;
		InitializeComponent();
		DataContext = model;
	}

	private void OnLayoutSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (sender is ListBox { SelectedItem: not null } list)
		{
			list.ScrollIntoView(list.SelectedItem);
		}
	}

	private void OnLayoutListResized(object sender, SizeChangedEventArgs e)
	{
		// Only a shrinking list needs a rescroll, so growth and non-ListBox senders return early.
		if (e.NewSize.Height >= e.PreviousSize.Height || sender is not ListBox list)
		{
			return;
		}

		// Deferred to Loaded priority so the scroll runs after layout applies the new size; the
		// list may be hidden or unselected by then, hence the recheck.
		list.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
		{
			if (list.IsVisible && list.SelectedItem is not null)
			{
				list.ScrollIntoView(list.SelectedItem);
			}
		});
	}

	private void OnPickLayoutLispFile(object sender, RoutedEventArgs e)
	{
		// PickLispFile gives null on cancel, so the model changes only when a path comes back.
		if (CadToolsetsView.PickLispFile(
			this,
			"选择本机 LSP",
			_model.PickedLispPath) is { } path)
		{
			_model.SelectLayoutLispFile(path);
		}
	}

	private void OnPickPageIcon(object sender, RoutedEventArgs e)
	{
		var picker = new CadToolsetsIconPickerWindow(_model.EditorPageIcons, _model.PageDraft.IconId)
		{
			Owner = this,
		};
		if (picker.ShowDialog() == true)
		{
			_model.PageDraft.IconId = picker.SelectedIconId;
		}
	}

	private void OnRelocateDirectoryLisp(object sender, RoutedEventArgs e)
	{
		// The dialog starts from the selected directory item's path, which is null when nothing is
		// selected.
		if (CadToolsetsView.PickLispFile(
			this,
			"重新定位已登记的 LSP",
			_model.SelectedDirectoryItem?.FilePath) is { } path)
		{
			_model.RelocateDirectoryLisp(path);
		}
	}

	private void OnKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Escape) return;
		// Marking the key handled before closing keeps other handlers from also acting on Escape.
		e.Handled = true;
		Close();
	}
}

/// <summary>
/// Picks one of the accepted icons from a searchable visual list. The dialog only changes its result; the
/// caller applies it to the editing page.
/// </summary>
public partial class CadToolsetsIconPickerWindow
{
	private readonly ListCollectionView _choices;

	public string SelectedIconId { get; private set; }

	public CadToolsetsIconPickerWindow(IReadOnlyList<ToolboxChoice<string>> choices, string selectedIconId)
	{
		// The view wraps a copied list, so filtering never changes the caller's collection.
		_choices = new ListCollectionView(choices.ToList());
		SelectedIconId = selectedIconId;
		InitializeComponent();
		IconList.ItemsSource = _choices;
		// If the id matches no choice, SelectedItem stays null and Choose starts disabled.
		IconList.SelectedValue = selectedIconId;
		if (IconList.SelectedItem is not null)
		{
			IconList.ScrollIntoView(IconList.SelectedItem);
		}
		Choose.IsEnabled = IconList.SelectedItem is not null;
		Loaded += (_, _) => Search.Focus();
	}

	private void OnSearch(object sender, TextChangedEventArgs e)
	{
		var query = Search.Text.Trim();
		// The filter is replaced on each change; an empty query matches every item because IndexOf
		// of an empty string returns 0.
		_choices.Filter = item => item is ToolboxChoice<string> icon &&
			(icon.Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
			 icon.Value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
	}

	private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (Choose is not null)
		{
			Choose.IsEnabled = IconList.SelectedItem is not null;
		}
	}

	private void OnChoose(object sender, RoutedEventArgs e)
	{
		// With no selection the dialog stays open and SelectedIconId keeps its initial value.
		if (IconList.SelectedItem is not ToolboxChoice<string> icon)
		{
			return;
		}

		SelectedIconId = icon.Value;
		// Setting DialogResult closes the dialog and makes ShowDialog return true.
		DialogResult = true;
	}
}
