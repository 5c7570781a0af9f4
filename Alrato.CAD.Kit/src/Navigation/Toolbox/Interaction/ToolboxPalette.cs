/*
 * Hosts the toolbox view in a CAD palette and connects it to the document manager, command
 * dispatch, online help and the font-size store. While shown, it listens for documents becoming
 * current, being created or being destroyed. It merges those events into one deferred refresh of
 * the view model's host status. Hiding stops listening, aborts a pending refresh, suspends the
 * view and releases focus. Clicks go from the view model through Send into ToolboxDispatch, and
 * each result is echoed on the command line.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Alrato.CAD.Kit.Navigation.Toolbox.Configuration;
using Alrato.CAD.Kit.Navigation.Toolbox.Models;
using Alrato.CAD.Kit.Navigation.Toolbox.ViewModels;
using Alrato.CAD.Kit.Navigation.Toolbox.Views;
using Alrato.UI.CAD.Palettes;
using Alrato.UI.CAD.Theming;

namespace Alrato.CAD.Kit.Navigation.Toolbox.Interaction
{
    // 每条调色板都拥有一个 DocumentCollection 处理器；关闭/卸载时必须摘除，
    // 否则会让隐藏状态的工具箱继续刷新并形成泄漏。
    internal sealed partial class ToolboxPalette : IDisposable
    {
        private const string Title = "通用工具箱";
        /// <summary>放大字号层级后打开更高的工具箱，否则一组按钮就会把后续载入、注册和搜索区域推到可视区之外。</summary>
        private const int DefaultWidth = 320, DefaultHeight = 640;
        private const int MinimumWidth = 240, MinimumHeight = 400;

        private const string HelpRoot = "https://help.example/toolbox/";
        /// <summary>
        /// This identifier is passed to both the dispatcher and the view model, which use it for
        /// availability checks.
        /// </summary>
        private const string Platform = "AC_2025";

        private readonly CadPaletteHost _palette;
        private readonly ToolboxViewModel _model;
        private readonly ToolboxView _view;
        private readonly ToolboxDispatch _dispatch;
        /// <summary>
        /// _listening records whether document handlers are attached. _sending blocks a second Send
        /// while one dispatch is still running.
        /// </summary>
        private bool _listening, _disposed, _sending;
        /// <summary>
        /// The one pending deferred refresh, if any; a new request aborts the old one.
        /// </summary>
        private DispatcherOperation? _refresh;

        internal ToolboxPalette()
        {
            // CaptureTarget runs on each dispatch, so every send binds to the document that is
            // active at that moment.
            _dispatch = new(CaptureTarget, Platform);
            _model = new(Send, Platform, typeof(ToolboxPalette).Assembly.GetName().Version?.ToString() ?? string.Empty,
                ToolboxDisplaySettingsStore.CreateDefault());
            _view = new(_model, CadThemeBridge.ReadCurrentVariant());
            // If the host cannot be built, the view has no other owner yet, so it is disposed here
            // before rethrowing.
            try
            {
                _palette = new(Title, new Guid("B7A598F6-2549-4E6F-AD53-4A3B86F3629C"), _view,
                    new(DefaultWidth, DefaultHeight), new(MinimumWidth, MinimumHeight),
                    _view.HandleEscape);
            }
            catch
            {
                Cleanup(_view.Dispose, "construction.view");
                throw;
            }
            // Handlers are wired only after the host exists, so a failed construction leaves no
            // subscriptions behind.
            _palette.Shown += OnShown;
            _palette.Hidden += OnHidden;
            _view.InteractionStarted += OnInteractionStarted;
            _view.DrawingFocusRequested += OnDrawingFocusRequested;
            _model.HelpRequested += OnHelpRequested;
        }

        internal bool IsVisible => _palette.IsVisible;
        internal void Hide() => _palette.Hide();

        internal void Show()
        {
            // Must run on the view's UI thread; VerifyAccess throws otherwise.
            _view.Dispatcher.VerifyAccess();
            if (_disposed) throw new ObjectDisposedException(nameof(ToolboxPalette));
            // 主题切换不会通知一个已经建立的视图；显示前刷新一次，覆盖其重启后
            // 才选择的主题，避免工具箱停留在打开时抓到的旧资源集上。
            _view.ApplyTheme(CadThemeBridge.ReadCurrentVariant());
            // Listen does nothing if already listening, so a Shown event that calls it again is
            // harmless.
            _palette.Show(); Listen(); RefreshDocument();
        }

        private IToolboxCommandTarget? CaptureTarget()
        {
            _view.Dispatcher.VerifyAccess();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The target keeps this exact document and uses ReleaseFocus as its step for handing
            // focus back to the drawing.
            return doc is null ? null : new NativeTarget(doc, _palette.ReleaseFocus);
        }

        private ToolboxDispatchResult Send(string id)
        {
            // A nested click while a dispatch is still running gets a busy result instead of a
            // second send.
            if (_sending) return new(false, "正在返回绘图区，请稍后重试。");
            _sending = true;
            try
            {
                Debug.WriteLine($"[FsCadTools] click {id}");
                var result = _dispatch.Send(id);
                Debug.WriteLine($"[FsCadTools] dispatch {id}; sent={result.Sent}; {result.Message}");
                ReportToCommandLine(id, result);
                return result;
            }
            finally
            {
                // Reset in finally so an exception cannot leave the toolbox refusing every click.
                _sending = false;
            }
        }

        private void OnHidden(object? sender, EventArgs args) => StopListening();
        private void OnShown(object? sender, EventArgs args)
        {
            // Unlike Show, a theme failure here is only logged, so listening still starts.
            if (_disposed) return;
            try { _view.ApplyTheme(CadThemeBridge.ReadCurrentVariant()); }
            catch (Exception ex) { Debug.WriteLine($"[FsCadTools] theme refresh on show failed: {ex}"); }
            Listen();
            RefreshDocument();
        }

        private void Listen()
        {
            if (_listening || _disposed) return;
            // The flag is set before subscribing, so the catch path's StopListening tries to
            // detach every handler.
            _listening = true;
            try
            {
                var documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                documents.DocumentBecameCurrent += OnDocumentChanged;
                documents.DocumentCreated += OnDocumentChanged;
                documents.DocumentDestroyed += OnDocumentDestroyed;
                _palette.RetainFocus(); _view.Resume();
            }
            catch { StopListening(); throw; }
            Debug.WriteLine($"[FsCadTools] shown; platform={Platform}");
        }

        private void StopListening()
        {
            // State is taken and cleared first. The view is suspended even when not listening, but
            // handlers and focus are released only if they were attached.
            var refresh = _refresh;
            _refresh = null;
            var listening = _listening;
            _listening = false;
            if (refresh is not null) Cleanup(() => refresh.Abort(), "refresh.abort");
            Cleanup(_view.Suspend, "view.suspend");
            if (!listening) return;
            Cleanup(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentBecameCurrent -= OnDocumentChanged,
                "documents.current");
            Cleanup(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= OnDocumentChanged,
                "documents.created");
            Cleanup(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed -= OnDocumentDestroyed,
                "documents.destroyed");
            Cleanup(_palette.ReleaseFocus, "focus.release");
            Debug.WriteLine("[FsCadTools] hidden; cleanup complete");
        }

        private void OnDocumentChanged(object? sender, DocumentCollectionEventArgs args) => ScheduleRefresh();
        private void OnDocumentDestroyed(object? sender, DocumentDestroyedEventArgs args) => ScheduleRefresh();

        private void ScheduleRefresh()
        {
            // Aborting the previous request means a burst of events, such as a document created
            // and then made current, runs only one refresh, at ContextIdle priority.
            _refresh?.Abort();
            if (!_listening || _disposed || _view.Dispatcher.HasShutdownStarted) return;
            _refresh = _view.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                // State is checked again because the palette may have been hidden between
                // scheduling and running.
                _refresh = null;
                if (_listening && !_disposed) RefreshDocument();
            });
        }

        private void RefreshDocument()
        {
            try
            {
                // Only whether an active document exists is read. A failure here is shown as no
                // host.
                var hasDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is not null;
                _model.UpdateHost(hasDoc,
                    hasDoc ? "选择工具后回到绘图区；忙碌时请结束当前命令后重试。" : "当前没有活动图纸；可浏览、搜索和查看说明。");
                Debug.WriteLine($"[FsCadTools] active document available={hasDoc}");
            }
            catch (Exception ex)
            {
                _model.UpdateHost(false, $"无法读取活动图纸：{ex.Message}");
                Debug.WriteLine($"[FsCadTools] document refresh failed: {ex}");
            }
        }

        private void OnInteractionStarted(object? sender, EventArgs args)
        { if (_listening && !_disposed && !_sending) _palette.RetainFocus(); }

        /// <summary>
        /// Writes nothing when no document is active; a failure to write is only logged.
        /// </summary>
        private static void ReportToCommandLine(string id, ToolboxDispatchResult result)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage("\n[{0}] {1} ({2})\n", Title, result.Message, id);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[FsCadTools] command-line feedback failed: " + ex);
            }
        }

        private void OnDrawingFocusRequested(object? sender, EventArgs args)
        {
            try
            {
                _palette.ReleaseFocus();
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Focus returning false is reported in the toolbox instead of thrown.
                if (doc is not null && !doc.Window.Focus()) _model.Report("未能返回绘图区，请激活图纸后重试。");
            }
            catch (Exception ex)
            {
                _model.Report($"未能返回绘图区：{ex.Message}");
                Debug.WriteLine($"[FsCadTools] focus failed: {ex}");
            }
        }

        private void OnHelpRequested(ToolboxTool tool)
        {
            try
            {
                // The tool's help path is appended to the fixed root and opened through the shell.
                Process.Start(new ProcessStartInfo(HelpRoot + tool.HelpPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _model.Report($"无法打开在线帮助；当前离线说明仍可查看。{ex.Message}");
                Debug.WriteLine($"[FsCadTools] help failed: {ex}");
            }
        }

        /// <summary>
        /// Runs one release step and logs its exception, so later steps of a teardown still run.
        /// ToolboxNavigation uses it as well.
        /// </summary>
        internal static void Cleanup(Action release, string stage)
        {
            try { release(); }
            catch (Exception ex) { Debug.WriteLine($"[FsCadTools] cleanup.{stage}: {ex}"); }
        }

        private sealed class NativeTarget : IToolboxCommandTarget
        {
            private readonly Document _document;
            private readonly Action _releaseFocus;
            internal NativeTarget(Document document, Action releaseFocus)
            { _document=document; _releaseFocus=releaseFocus; }
            /// <summary>
            /// Compares by reference, so any other document becoming active makes the target stale.
            /// </summary>
            public bool IsCurrent => ReferenceEquals(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, _document);
            public int CommandActive { get {
                // A null CMDACTIVE throws, and the dispatcher turns that into a failed result. Any
                // nonzero value means a command is running.
                var active = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE") ?? throw new InvalidOperationException("无法读取 CAD 命令状态。"));
                Debug.WriteLine($"[FsCadTools] CMDACTIVE={active}");
                return active; } }
            public void PrepareDrawingActivation() => _releaseFocus();
            public void Queue(string command) {
                // Checked a third time right before sending, since state may change after the
                // dispatcher's checks.
                if (!IsCurrent) throw new InvalidOperationException("活动图纸已变化，请重新点击工具。");
                var active = CommandActive;
                if (active != 0) throw new InvalidOperationException($"CAD 命令状态已变化（CMDACTIVE={active}），请结束后重试。");
                Debug.WriteLine($"[FsCadTools] queue {command}; captured document={RuntimeHelpers.GetHashCode(_document)}");
                // The trailing space acts as Enter to end the command. The flags ask to activate
                // the document, not wrap up an inactive one, and echo the command.
                _document.SendStringToExecute(command + " ", true, false, true); }
        }
    }
}
