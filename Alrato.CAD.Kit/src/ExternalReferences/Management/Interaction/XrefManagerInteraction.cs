/*
 * Runs the xref manager as a loop. It builds a dependency report into a draft, shows the modal
 * window, acts on the chosen action and reopens the window until the user cancels, applies, or
 * hands off to a native command. Preview stores the analysed result and ties it to the draft's
 * current revision, and Apply runs only with that stored preview. A failing action writes its
 * message into the draft, invalidates it and drops the preview before reopening the window.
 * Failures outside an action end the command with a message on the command line.
 */
namespace Alrato.CAD.Kit.ExternalReferences.Management.Interaction;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;
using Alrato.CAD.Kit.Delivery.Dependencies.Services;
using Alrato.CAD.Kit.ExternalReferences.Management.Models;
using Alrato.CAD.Kit.ExternalReferences.Management.Services;
using Alrato.CAD.Kit.ExternalReferences.Management.ViewModels;
using Alrato.CAD.Kit.ExternalReferences.Management.Views;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

internal static class XrefManagerInteraction {
	internal static void Run(Document document) {
		try {
			DependencyAuditService audit = new();
			XrefManagementService service = new();
			XrefManagerDraft draft = new(Report(document, audit));
			// Holds the last previewed analysis; it is cleared on refresh and on any action error.
			XrefPreview? reviewed = null;
			while (true) {
				// The document is checked before and after each window, so no action runs against
				// a drawing that is no longer active.
				RequireActiveDocument(document);
				XrefManagerWindow window = new(draft);
				Application.ShowModalWindow(Application.MainWindow.Handle, window, false);
				RequireActiveDocument(document);
				if (window.Action == XrefWindowAction.Cancel) return;
				if (window.Action is XrefWindowAction.Attach or XrefWindowAction.NativeManager) {
					// Native external-reference workflows require a later AutoCAD input phase.
					document.SendStringToExecute(window.Action == XrefWindowAction.Attach
						? "_.XATTACH " : "_.EXTERNALREFERENCES ", true, false, false);
					// The trailing space in each command string submits it, and returning ends
					// this command so the queued command can run.
					return;
				}
				try {
					if (window.Action == XrefWindowAction.Refresh) {
						// Refresh rebuilds the report, invalidates the draft and discards any
						// preview and message.
						draft.Report = Report(document, audit);
						draft.Invalidate();
						reviewed = null;
						draft.Message = "";
					} else if (window.Action == XrefWindowAction.Preview) {
						reviewed = service.Analyze(document.Database, draft.Request, CancellationToken.None);
						draft.PreviewText = XrefManagerText.Preview(reviewed.Operation, reviewed.Changes);
						// Recording the revision links this preview to the draft state it was
						// built from.
						draft.PreviewRevision = draft.Revision;
						draft.Message = "请核对完整路径、全部引用影响及阶段结果，再明确确认执行。";
					} else if (window.Action == XrefWindowAction.Apply) {
						// Apply without a preview, or when the draft disallows it, goes to the
						// catch below and reopens the window with the message.
						if (reviewed == null || !draft.CanApply) throw new InvalidOperationException("预览无效，请重新生成。");
						XrefExecutionResult result = service.Apply(document.Database, reviewed, CancellationToken.None);
						string status = "\n实际宿主状态：" + result.ObservedHostState +
							(result.LoadedFilePath.Length > 0 ? "\n实际加载：" + result.LoadedFilePath : "");
						document.Editor.WriteMessage("\n" + result.Message + status);
						MessageBox.Show(result.Message + status, "外参操作结果", MessageBoxButton.OK,
							result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
						// The loop ends after Apply whether or not it succeeded, and the result is
						// shown both on the command line and in a message box.
						return;
					} else if (window.Action == XrefWindowAction.LocateFile) {
						if (draft.SelectedKeys.Count != 1) throw new ArgumentException("定位文件需要选中一个条目。");
						// Single throws when no entry or several entries match the key, and that
						// lands in the catch below.
						var entry = draft.Report.Entries.Single(item => item.DefinitionKey == draft.SelectedKeys[0]);
						var evidence = DependencyFileProbe.Check(entry.File.Path, true);
						if (evidence.Status != Delivery.Dependencies.Models.DependencyFileStatus.Found)
							throw new InvalidOperationException("文件未找到：" + evidence.Reason);
						// The explorer "/select," argument opens the folder with the found file
						// highlighted.
						Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + evidence.Path + "\"") {
							UseShellExecute = true
						});
					}
				} catch (Exception problem) {
					Debug.WriteLine("[Alrato.CAD.Kit.Xrefs] " + problem);
					draft.Message = "未完成：" + problem.Message;
					draft.Invalidate();
					reviewed = null;
				}
			}
		} catch (Exception problem) {
			// This catches failures outside individual actions, such as the report build or the
			// active-document checks.
			Debug.WriteLine("[Alrato.CAD.Kit.Xrefs] " + problem);
			document.Editor.WriteMessage("\n外参管理未完成：" + problem.Message);
		}
	}

	static void RequireActiveDocument(Document document) {
		if (!ReferenceEquals(document, Application.DocumentManager.MdiActiveDocument))
			throw new InvalidOperationException("原文档已切换或关闭，未继续执行。");
	}

	/// <summary>
	/// Whether the drawing has been saved under a name is passed into the analysis.
	/// </summary>
	static DependencyAuditReport Report(Document document, DependencyAuditService audit) =>
		audit.AnalyzeDrawing(document.Database, document.IsNamedDrawing, CancellationToken.None);
}
