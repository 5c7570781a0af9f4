using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.ViewModels;
using Serilog;

namespace SoldaTor.OperateWizard.Views;

public sealed class QuickCommandSubmittedEventArgs : EventArgs {
    public QuickCommandSubmittedEventArgs(string? feedback) {
        Feedback = feedback;
    }

    public string? Feedback { get; }
}

public partial class QuickCommandWindow : Window, IDisposable {
    private readonly QuickCommandExecutionHandler _execute;
    private System.Windows.Threading.DispatcherOperation? _focusRequest;
    private QuickCommandResult? _pressedResult;
    private bool _isImeComposing;
    private bool _suppressResultMouseUp;
    private bool _isExecuting;
    private bool _submittedThisSession;
    private bool _requestingClose;
    private bool _closePermanently;
    private bool _disposed;

    public QuickCommandWindow(OperateWizardViewModel owner, QuickCommandExecutionHandler execute) {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        ViewModel = new QuickCommandViewModel(owner);
        try {
            InitializeComponent();
        }
        catch {
            ViewModel.Dispose();
            throw;
        }

        DataContext = ViewModel;
        // Composition events from SearchTextBox keep _isImeComposing up to date. Start and update
        // set it, completion clears it.
        TextCompositionManager.AddPreviewTextInputStartHandler(
            SearchTextBox,
            OnTextCompositionStarted);
        TextCompositionManager.AddPreviewTextInputUpdateHandler(
            SearchTextBox,
            OnTextCompositionUpdated);
        TextCompositionManager.AddPreviewTextInputHandler(
            SearchTextBox,
            OnTextCompositionCompleted);
        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;
        Deactivated += OnDeactivated;
    }

    public QuickCommandViewModel ViewModel { get; }
    public event EventHandler? CloseRequested;
    public event EventHandler? DismissRequested;
    public event EventHandler<QuickCommandSubmittedEventArgs>? CommandSubmitted;

    public bool IsKeyboardInputScopeActive =>
        IsVisible && (IsActive || IsKeyboardFocusWithin);

    /// <summary>
    /// Clears per-session click and IME state left over from the previous time the window was
    /// shown.
    /// </summary>
    public void BeginSession() {
        _submittedThisSession = false;
        _isImeComposing = false;
        _suppressResultMouseUp = false;
        _pressedResult = null;
        ViewModel.BeginSession();
    }

    public void EndSession() {
        _focusRequest?.Abort();
        _focusRequest = null;
        _isImeComposing = false;
        _suppressResultMouseUp = false;
        _pressedResult = null;
        ViewModel.EndSession();
    }

    public void SetHostAvailability(bool canExecute, string? reason) {
        ViewModel.SetHostAvailability(canExecute, reason);
    }

    public void FocusSearch() {
        if (_disposed) {
            return;
        }

        _focusRequest?.Abort();
        // Input priority defers the focus until pending input is processed. Aborting the earlier
        // request means only the latest one runs.
        _focusRequest = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            () => {
                _focusRequest = null;
                // Rechecked when the callback runs, because the window may have been hidden, ended
                // or disposed in the meantime.
                if (_disposed || !IsVisible || !ViewModel.IsSessionActive) {
                    return;
                }

                SearchTextBox.Focus();
            });
    }

    private void OnLoaded(object sender, RoutedEventArgs e) {
        FocusSearch();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e) {
        // Alt+字母组合会先进入 SystemKey。
        if (_isImeComposing || e.Key is Key.ImeProcessed or Key.DeadCharProcessed) {
            return;
        }

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape) {
            e.Handled = true;
            RequestClose();
            return;
        }

        if (key == Key.Enter) {
            e.Handled = true;
            // Holding Enter submits only once.
            if (!e.IsRepeat) {
                ExecuteSelected();
            }
            return;
        }

        if (key is Key.Up or Key.Down) {
            e.Handled = true;
            ViewModel.MoveSelection(key == Key.Up ? -1 : 1);
        }
    }

    private void OnTextCompositionStarted(object sender, TextCompositionEventArgs e) {
        _isImeComposing = true;
    }

    private void OnTextCompositionUpdated(object sender, TextCompositionEventArgs e) {
        _isImeComposing = true;
    }

    private void OnTextCompositionCompleted(object sender, TextCompositionEventArgs e) {
        _isImeComposing = false;
    }

    private void OnResultSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (ViewModel.SelectedItem is not null) {
            ResultsList.ScrollIntoView(ViewModel.SelectedItem);
        }
    }

    /// <summary>
    /// Runs for every left press in the window. Presses on any button, including the favourite
    /// button, are left alone so they never count as the start of a result click.
    /// </summary>
    private void OnResultMousePressed(object sender, MouseButtonEventArgs e) {
        _pressedResult = null;
        _suppressResultMouseUp = false;
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null) {
            return;
        }

        var result = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)
            ?.DataContext as QuickCommandResult;
        if (result is null) {
            return;
        }

        _suppressResultMouseUp = _isImeComposing;
        if (!_suppressResultMouseUp) {
            _pressedResult = result;
            return;
        }

        // IME 正在确认候选词时消费本次点击。
        e.Handled = true;
        ViewModel.TryBeginSubmission(out _, true);
    }

    private void OnResultMouseReleased(object sender, MouseButtonEventArgs e) {
        var pressedResult = _pressedResult;
        _pressedResult = null;
        if (_suppressResultMouseUp) {
            _suppressResultMouseUp = false;
            e.Handled = true;
            return;
        }

        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null) {
            return;
        }

        var result = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)
            ?.DataContext as QuickCommandResult;
        if (result is null) {
            return;
        }

        // 只有同一结果从按下到抬起始终停留在点击位置，才视为有效点击；
        // 拖入列表的起点不会执行，离开列表后放回的终点也不会执行。
        if (pressedResult is null ||
            !ReferenceEquals(pressedResult.Category, result.Category) ||
            !ReferenceEquals(pressedResult.Command, result.Command)) {
            return;
        }

        e.Handled = true;
        ViewModel.SelectedItem = result;
        ExecuteSelected();
    }

    private void OnExecuteClicked(object sender, RoutedEventArgs e) {
        ExecuteSelected();
    }

    private void OnFavoriteClicked(object sender, RoutedEventArgs e) {
        e.Handled = true;
        if (sender is FrameworkElement element
            && element.DataContext is QuickCommandResult result) {
            ViewModel.ToggleFavorite(result);
        }
        FocusSearch();
    }

    private void ExecuteSelected() {
        // _submittedThisSession allows one accepted submission per session until BeginSession
        // resets it. _isExecuting blocks re-entry while the handler runs.
        if (_disposed || _submittedThisSession || _isExecuting
            || !ViewModel.IsSessionActive) {
            return;
        }
        if (!ViewModel.TryBeginSubmission(out var result, _isImeComposing)) {
            FocusSearch();
            return;
        }

        _isExecuting = true;
        var accepted = false;
        string? feedback = null;
        try {
            // A thrown handler is logged and its message becomes the feedback. CompleteSubmission
            // in finally runs on every path once TryBeginSubmission has succeeded.
            accepted = _execute(result, out feedback);
            if (accepted) {
                _submittedThisSession = true;
                CommandSubmitted?.Invoke(this, new QuickCommandSubmittedEventArgs(feedback));
            }
        }
        catch (Exception ex) {
            Log.Error(ex, "快捷命令浮层提交命令失败 {CommandId}", result.CommandId);
            feedback = "命令未能提交：" + ex.Message;
        }
        finally {
            _isExecuting = false;
            ViewModel.CompleteSubmission(accepted, feedback);
        }
        // Focus returns to search only on failure. After acceptance the host decides what comes
        // next.
        if (!accepted) {
            FocusSearch();
        }
    }

    private void RequestClose() {
        if (_disposed || _requestingClose) {
            return;
        }

        // Guards against re-entry when a CloseRequested handler hides or closes the window, which
        // raises Closing or Deactivated again.
        _requestingClose = true;
        try {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        finally {
            _requestingClose = false;
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e) {
        if (_closePermanently) {
            return;
        }

        // 单例浮层只允许隐藏；WPF 的 Close() 会永久销毁窗口。
        e.Cancel = true;
        RequestClose();
    }

    private void OnDeactivated(object? sender, EventArgs e) {
        // No dismiss while a close request or an execution is in progress. Either one can take
        // activation away from this window.
        if (!_disposed && !_requestingClose && !_isExecuting && IsVisible && ViewModel.IsSessionActive) {
            DismissRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject {
        while (current is not null) {
            if (current is T match) {
                return match;
            }

            // 模板中的文本位于逻辑/视觉树的不同节点，需要同时穿越两条父链。
            current = current is FrameworkContentElement content
                    ? content.Parent
                    : VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    public void ClosePermanently() {
        if (_disposed) {
            return;
        }

        _closePermanently = true;
        EndSession();
        // Close raises Closed, which also calls Dispose. The _disposed check makes the second call
        // return early.
        Close();
        Dispose();
    }

    private void OnClosed(object? sender, EventArgs e) {
        Dispose();
    }

    public void Dispose() {
        // Reached from both Closed and ClosePermanently.
        if (_disposed) {
            return;
        }

        _disposed = true;
        _focusRequest?.Abort();
        TextCompositionManager.RemovePreviewTextInputStartHandler(
            SearchTextBox,
            OnTextCompositionStarted);
        TextCompositionManager.RemovePreviewTextInputUpdateHandler(
            SearchTextBox,
            OnTextCompositionUpdated);
        TextCompositionManager.RemovePreviewTextInputHandler(
            SearchTextBox,
            OnTextCompositionCompleted);
        Loaded -= OnLoaded;
        Closing -= OnClosing;
        Closed -= OnClosed;
        Deactivated -= OnDeactivated;
        ViewModel.Dispose();
    }
}
