/*
 * Queues a command string on an AutoCAD document, adding escape characters first only when nothing
 * is preselected, and wraps any failure in an InvalidOperationException that carries the command.
 * A private helper brings the AutoCAD main window to the foreground, falling back to the process's
 * main window handle.
 */
using System;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SoldaTor.CAD.Kit.Utils
{
	/// <summary>
	/// 命令发送工具类 - 用于向AutoCAD发送命令
	/// </summary>
	public static class CommandSendUtil
	{
		/// <summary>
		/// 发送命令到AutoCAD
		/// </summary>
		/// <param name="command">命令字符串</param>
		/// <param name="document">目标文档（可选，默认使用当前文档）</param>
		public static void SendCommandToCad(string command, Document document = null)
		{
			// Validation and document lookup sit outside the try, so these two exceptions reach
			// the caller unwrapped.
			if (string.IsNullOrWhiteSpace(command))
				throw new ArgumentException("命令不能为空", nameof(command));

			Document doc = document ?? App.DocumentManager.MdiActiveDocument;
			if (doc == null)
				throw new InvalidOperationException("无法获取有效的AutoCAD文档");

			try
			{
				Editor editor = doc.Editor;
				
				// 检查是否有选中的对象
				SelectionSet selectionSet = null;
				string prefix = "";
				
				try
				{
					// Reads the implied (pickfirst) selection; a failure here is ignored and
					// treated as no selection.
					PromptSelectionResult selectionResult = editor.SelectImplied();
					if (selectionResult != null && selectionResult.Status == PromptStatus.OK)
					{
						selectionSet = selectionResult.Value;
					}
				}
				catch
				{
					// 忽略获取选择集时的异常
				}

				// 如果没有选中对象，添加两个ESC键清除当前状态
				if (selectionSet == null || selectionSet.Count == 0)
				{
					// Two ESC characters cancel a running command; they are left out when objects
					// are selected so the selection stays for the command. Example: LINE with
					// nothing selected becomes two ESC characters, LINE and a trailing space.
					prefix = "\x1b\x1b";
				}

				// 构造完整命令字符串
				string fullCommand = $"{prefix}{command} ";
				doc.SendStringToExecute(fullCommand, true, false, true);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException($"发送命令失败: {command}", ex);
			}
		}

		/// <summary>
		/// 将焦点设置到CAD窗口
		/// </summary>
		private static void SetFocusToCad()
		{
			try
			{
				IntPtr cadWindowHandle = IntPtr.Zero;
				
				// 尝试获取CAD主窗口句柄
				try
				{
					cadWindowHandle = App.MainWindow.Handle;
				}
				catch
				{
					// 如果无法获取主窗口句柄，尝试获取当前进程的主窗口句柄
					cadWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
				}
				
				if (cadWindowHandle != IntPtr.Zero)
				{
					KitNativeMethods.SetForegroundWindow(cadWindowHandle);
				}
			}
			catch (Exception)
			{
				// 忽略设置焦点失败的情况
			}
		}
	}
}
