/*
 * Shows modal message, confirmation, text input and multiple-choice dialogs, choosing an owner in
 * a fixed order: an explicit WPF parent, else the AutoCAD main window through a native Win32
 * message box, else no owner. Any exception on these paths falls back to an ownerless WPF
 * MessageBox, and input failures return an empty string. The multiple-choice dialog is a window
 * built in code whose button clicks record the chosen Id that ShowMultiChoice returns.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using SoldaTor.CAD.Kit.Views;

namespace SoldaTor.CAD.Kit.Utils;

public static class TaskDialogUtils
{
	/// <summary>
	/// WPF MessageBox.Show accepts only a Window owner, so this Win32 call is used when the owner
	/// is known only by its handle.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Auto)]
	private static extern int NativeMessageBox(IntPtr hWnd, string text, string caption, uint type);

	/// <summary>
	/// 获取 AutoCAD 主窗口的句柄（HWND），失败时返回 IntPtr.Zero。
	/// </summary>
	private static IntPtr ActiveWindowHandle
	{
		// Any failure reading the main window yields IntPtr.Zero, which callers treat as no owner.
		get
		{
			try
			{
				return App.MainWindow.Handle;
			}
			catch
			{
				return IntPtr.Zero;
			}
		}
	}

	/// <summary>
	/// 弹出警告窗口
	/// </summary>
	/// <param name="title"></param>
	/// <param name="message"></param>
	/// <param name="parent"></param>
	public static void ShowWarning(string title, string message, Window parent = null)
	{
		ShowMessageBox(title, message, MessageBoxImage.Warning, parent);
	}

	/// <summary>
	/// 弹出提示窗口
	/// </summary>
	/// <param name="title"></param>
	/// <param name="message"></param>
	/// <param name="parent"></param>
	public static void ShowMessage(string title, string message, Window parent = null)
	{
		ShowMessageBox(title, message, MessageBoxImage.Information, parent);
	}
	
	/// <summary>
	/// 弹出异常提示窗口
	/// </summary>
	/// <param name="name"></param>
	/// <param name="ex"></param>
	/// <param name="parent"></param>
	public static void ShowError(string name, Exception ex, Window parent = null)
	{
		// ex must be non-null because its Message and StackTrace are read before any dialog is
		// shown.
		string message = $"{ex.Message}\n\n详细信息:\n{ex.StackTrace}";
		ShowMessageBox(name + "发生异常", message, MessageBoxImage.Error, parent);
	}

	/// <summary>
	/// 显示确认对话框
	/// </summary>
	/// <param name="title"></param>
	/// <param name="message"></param>
	/// <param name="parent"></param>
	/// <returns></returns>
	public static bool Prompt(string title, string message, Window parent = null)
	{
		// If any branch throws, the question is asked again with an ownerless WPF box; an
		// exception from that box reaches the caller.
		try
		{
			if (parent != null)
			{
				var r2 = MessageBox.Show(parent, message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
				return r2 == MessageBoxResult.OK;
			}

			var ownerHandle = ActiveWindowHandle;
			if (ownerHandle != IntPtr.Zero)
			{
				// 0x1 is MB_OKCANCEL and 0x20 MB_ICONQUESTION; only IDOK (1) counts as
				// confirmation, so Cancel or closing the box returns false.
				int result = NativeMessageBox(ownerHandle, message, title, 0x00000001 | 0x00000020); // OKCancel + Icon Question
				return result == 1; // IDOK
			}

			var r = MessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
			return r == MessageBoxResult.OK;
		}
		catch
		{
			// 失败兜底：使用带按钮的 WPF 对话框
			var r = MessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
			return r == MessageBoxResult.OK;
		}
	}

	/// <summary>
	/// 统一的相关MessageBoxImage调用
	/// </summary>
	/// <param name="title"></param>
	/// <param name="message"></param>
	/// <param name="icon"></param>
	/// <param name="parent"></param>
	private static void ShowMessageBox(string title, string message, MessageBoxImage icon, Window parent = null)
	{
		try
		{
			if (parent != null)
			{
				MessageBox.Show(parent, message, title, MessageBoxButton.OK, icon);
				return;
			}

			var ownerHandle = ActiveWindowHandle;
			if (ownerHandle != IntPtr.Zero)
			{
				// MessageBoxImage values equal the Win32 MB_ICON flags, so the cast passes
				// through; Warning is 0x30, and 0x0 adds MB_OK.
				NativeMessageBox(ownerHandle, message, title, 0x00000000 | (uint)icon);
				return;
			}

			MessageBox.Show(message, title, MessageBoxButton.OK, icon);
		}
		catch
		{
			// 失败兜底：WPF MessageBox
			MessageBox.Show(message, title, MessageBoxButton.OK, icon);
		}
	}

	/// <summary>
	/// 显示输入对话框
	/// </summary>
	/// <param name="prompt">提示消息</param>
	/// <param name="title">对话框标题</param>
	/// <param name="defaultValue">默认值</param>
	/// <param name="parent">父窗口</param>
	/// <returns>用户输入的值，取消或失败时返回空字符串</returns>
	public static string ShowInput(string prompt, string title, string defaultValue = "", Window parent = null)
	{
		try
		{

			// 创建自定义输入对话框
			var inputDialog = new InputDialog(title, prompt, defaultValue);
			// A null or false dialog result, like any exception, yields an empty string, so
			// callers cannot tell cancellation from an empty entry.
			var result = parent == null
				? App.ShowModalWindow(inputDialog)
				: App.ShowModalWindow(parent, inputDialog);
			return result == true ? inputDialog.InputText : string.Empty;
		}
		catch
		{
			// 失败兜底：返回空字符串
			return string.Empty;
		}
	}
	
	/// <summary>
	/// 显示多选对话框（使用WPF对话框）
	/// </summary>
	/// <param name="title">对话框标题</param>
	/// <param name="message">提示消息</param>
	/// <param name="options">选项数组（ID和按钮文本）</param>
	/// <param name="parent">父窗口</param>
	/// <returns>选中的选项ID，取消返回null</returns>
	public static int? ShowMultiChoice(string title, string message,
		(int Id, string Text)[] options, Window parent = null)
	{
		// This check runs outside the try, so the ArgumentException is not swallowed by the
		// fallback.
		if (options == null || options.Length == 0)
		{
			throw new ArgumentException("选项数组不能为空", nameof(options));
		}

		try
		{
			// 创建自定义多选对话框
			var dialog = new MultiChoiceDialog(title, message, options);

			// 设置父窗口（优先使用传入的parent，否则使用AutoCAD窗口）
			if (parent != null)
			{
				dialog.Owner = parent;
				dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			else
			{
				var ownerHandle = ActiveWindowHandle;
				if (ownerHandle != IntPtr.Zero)
				{
					// WindowInteropHelper sets the AutoCAD handle as the native owner, letting
					// CenterOwner work without a WPF owner window.
					var helper = new WindowInteropHelper(dialog);
					helper.Owner = ownerHandle;
					dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				}
				else
				{
					dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				}
			}

			// 模态显示对话框
			var result = dialog.ShowDialog();

			// 如果用户点击了某个选项按钮，返回对应的ID；否则返回null
			return result == true ? dialog.SelectedButtonId : null;
		}
		catch
		{
			// 如果自定义对话框失败，回退到简单的MessageBox
			var result = MessageBox.Show(
				$"{message}\n\n选项: {string.Join(", ", options.Select(o => o.Text))}",
				title,
				MessageBoxButton.OKCancel,
				MessageBoxImage.Question);

			// The fallback box offers only OK and Cancel, so OK maps to the first option: for
			// options (3, "A") and (5, "B") it returns 3.
			return result == MessageBoxResult.OK ? options[0].Id : (int?)null;
		}
	}
	
	/// <summary>
	/// 多选对话框窗口
	/// </summary>
	private class MultiChoiceDialog : Window
	{
		/// <summary>
		/// 选中的按钮ID
		/// </summary>
		public int? SelectedButtonId { get; private set; }

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="title">对话框标题</param>
		/// <param name="message">提示消息</param>
		/// <param name="options">选项数组（ID和按钮文本）</param>
		public MultiChoiceDialog(string title, string message, (int Id, string Text)[] options)
		{
			// Width is fixed at 450 while height follows the content: the message, one stretched
			// button per option in array order, then a right-aligned cancel button.
			Title = title;
			Width = 450;
			SizeToContent = SizeToContent.Height;
			ResizeMode = ResizeMode.NoResize;
			WindowStyle = WindowStyle.SingleBorderWindow;
			ShowInTaskbar = false;

			// 创建内容面板
			var stackPanel = new StackPanel { Margin = new Thickness(20) };

			// 添加消息文本
			var messageBlock = new TextBlock
			{
				Text = message,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 0, 0, 20),
				FontSize = 13
			};
			stackPanel.Children.Add(messageBlock);

			// 添加选项按钮
			foreach (var option in options)
			{
				var button = new Button
				{
					Content = option.Text,
					Margin = new Thickness(0, 0, 0, 10),
					Padding = new Thickness(10, 8, 10, 8),
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Tag = option.Id
				};

				// 绑定点击事件
				button.Click += (s, e) =>
				{
					// The button's Tag carries the option Id; setting DialogResult to true makes
					// ShowDialog return true so ShowMultiChoice reads SelectedButtonId.
					SelectedButtonId = (int)((Button)s).Tag;
					DialogResult = true;
					Close();
				};

				stackPanel.Children.Add(button);
			}

			// 添加取消按钮
			var cancelButton = new Button
			{
				Content = "取消",
				Margin = new Thickness(0, 10, 0, 0),
				Padding = new Thickness(10, 8, 10, 8),
				HorizontalAlignment = HorizontalAlignment.Right,
				MinWidth = 80
			};

			cancelButton.Click += (s, e) =>
			{
				// Cancelling, or closing the window without a choice, leaves SelectedButtonId null
				// and ShowDialog returns false.
				DialogResult = false;
				Close();
			};

			stackPanel.Children.Add(cancelButton);

			// 设置窗口内容
			Content = stackPanel;
		}
	}
}
