/*
 * Runs a floating quick-command window where the user types into a search box, moves through a
 * results list and runs the selected command through the execution delegate passed to the
 * constructor. Keys, mouse clicks and the Execute button all lead to ExecuteSelected. That method
 * asks the view model to begin a submission, calls the delegate, and then always reports the
 * outcome back to the view model. IME composition state comes from text-composition handlers and
 * stops keys and clicks from acting on text that has not been committed. BeginSession and
 * EndSession reset per-session state. Unless ClosePermanently was called, a close attempt is
 * cancelled and raised as CloseRequested, and losing activation raises DismissRequested, so the
 * owner decides when to hide the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.ViewModels;

namespace SoldaTor.OperateWizard.Views
{
    public partial class QuickCommandWindow : Window, IDisposable
    {
        /// <summary>
        /// Returns whether the command was submitted and gives user-facing feedback through its out
        /// parameter.
        /// </summary>
        private readonly QuickCommandExecutionHandler _execute;
        /// <summary>
        /// Only the latest queued focus callback is kept; each new request aborts the previous one.
        /// </summary>
        private DispatcherOperation _focusRequest;
        /// <summary>
        /// The result under the last mouse press. A release only executes if it lands on a result
        /// with the same Category and Command references.
        /// </summary>
        private QuickCommandResult _pressedResult;
        private bool _isImeComposing;
        /// <summary>
        /// Set when a result is pressed during IME composition, so that the matching release is
        /// swallowed and does not execute.
        /// </summary>
        private bool _suppressResultMouseUp;
        private bool _isExecuting;
        /// <summary>
        /// After a successful submission, later ExecuteSelected calls return early until
        /// BeginSession clears this flag.
        /// </summary>
        private bool _submittedThisSession;
        /// <summary>
        /// Re-entrancy guard for RequestClose. It also stops OnDeactivated from raising
        /// DismissRequested while close handlers run.
        /// </summary>
        private bool _requestingClose;
        /// <summary>
        /// While this is false, OnClosing cancels every close attempt.
        /// </summary>
        private bool _closePermanently;
        private bool _disposed;

        public QuickCommandWindow(
            OperateWizardViewModel owner,
            QuickCommandExecutionHandler execute)
        {
            // The delegate is checked before the view model exists, so a null argument leaves
            // nothing to dispose.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            ViewModel = new QuickCommandViewModel(owner);
            try
            {
                InitializeComponent();
            }
            catch
            {
                // If InitializeComponent throws, the view model created above is disposed here
                // before rethrowing.
                ViewModel.Dispose();
                throw;
            }
            DataContext = ViewModel;
            // These preview handlers keep _isImeComposing current for SearchTextBox, and Dispose
            // removes them.
            TextCompositionManager.AddPreviewTextInputStartHandler(
                SearchTextBox, OnTextCompositionStarted);
            TextCompositionManager.AddPreviewTextInputUpdateHandler(
                SearchTextBox, OnTextCompositionUpdated);
            TextCompositionManager.AddPreviewTextInputHandler(
                SearchTextBox, OnTextCompositionCompleted);
            Loaded += OnLoaded;
            Closing += OnClosing;
            Closed += OnClosed;
            Deactivated += OnDeactivated;
        }

        public QuickCommandViewModel ViewModel { get; }
        public event EventHandler CloseRequested;
        public event EventHandler DismissRequested;
        public event EventHandler<QuickCommandSubmittedEventArgs> CommandSubmitted;

        /// <summary>
        /// True only while the window is shown and is either active or holds keyboard focus inside
        /// it.
        /// </summary>
        public bool IsKeyboardInputScopeActive =>
            IsVisible && (IsActive || IsKeyboardFocusWithin);

        public void BeginSession()
        {
            // Clears per-session flags without aborting a queued focus request, unlike EndSession.
            _submittedThisSession = false;
            _isImeComposing = false;
            _suppressResultMouseUp = false;
            _pressedResult = null;
            ViewModel.BeginSession();
        }

        public void EndSession()
        {
            // Aborts a pending focus request so the search box is not focused after the session
            // has ended.
            _focusRequest?.Abort();
            _focusRequest = null;
            _isImeComposing = false;
            _suppressResultMouseUp = false;
            _pressedResult = null;
            ViewModel.EndSession();
        }

        public void SetHostAvailability(bool canExecute, string reason)
        {
            ViewModel.SetHostAvailability(canExecute, reason);
        }

        public void FocusSearch()
        {
            if (_disposed)
            {
                return;
            }

            _focusRequest?.Abort();
            // Input priority delays focusing until the current input has been processed. The
            // callback checks the conditions again because the window may have been disposed,
            // hidden or taken out of its session in the meantime.
            _focusRequest = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                _focusRequest = null;
                if (!_disposed && IsVisible && ViewModel.IsSessionActive)
                {
                    SearchTextBox.Focus();
                }
            }));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            FocusSearch();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys reported as ImeProcessed or DeadCharProcessed belong to an input method or a
            // dead-key sequence, so they are left alone just as during composition.
            if (_isImeComposing ||
                e.Key == Key.ImeProcessed ||
                e.Key == Key.DeadCharProcessed)
            {
                // During IME composition, leave navigation and execution to the completed commit path.
                return;
            }

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Enter is treated the same as Enter.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape)
            {
                e.Handled = true;
                RequestClose();
                return;
            }

            if (key == Key.Return)
            {
                e.Handled = true;
                // An auto-repeating Enter is still marked handled, but holding Enter executes only
                // once.
                if (!e.IsRepeat)
                {
                    ExecuteSelected();
                }
                return;
            }

            if (key == Key.Up || key == Key.Down)
            {
                e.Handled = true;
                // Up moves the selection by -1 and Down moves it by +1.
                ViewModel.MoveSelection(key == Key.Up ? -1 : 1);
            }
        }

        private void OnTextCompositionStarted(object sender, TextCompositionEventArgs e)
        {
            _isImeComposing = true;
        }

        private void OnTextCompositionUpdated(object sender, TextCompositionEventArgs e)
        {
            _isImeComposing = true;
        }

        private void OnTextCompositionCompleted(object sender, TextCompositionEventArgs e)
        {
            // PreviewTextInput fires when the composed text is committed, which ends the
            // composition.
            _isImeComposing = false;
        }

        private void OnResultSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel.SelectedItem != null)
            {
                ResultsList.ScrollIntoView(ViewModel.SelectedItem);
            }
        }

        private void OnResultMousePressed(object sender, MouseButtonEventArgs e)
        {
            _pressedResult = null;
            _suppressResultMouseUp = false;
            // Presses inside a button in the item (such as the favorite toggle) or outside any
            // result item are ignored. Both fields were cleared first, so a stale earlier press
            // cannot execute.
            if (!(FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject)
                == null) ||
                FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)
                    ?.DataContext is not QuickCommandResult result)
            {
                return;
            }

            _suppressResultMouseUp = _isImeComposing;
            if (_suppressResultMouseUp)
            {
                e.Handled = true;
                // The press is consumed and TryBeginSubmission is called with its composing flag
                // set to true; the result it returns is discarded.
                ViewModel.TryBeginSubmission(out _, true);
            }
            else
            {
                _pressedResult = result;
            }
        }

        private void OnResultMouseReleased(object sender, MouseButtonEventArgs e)
        {
            // The pressed result is taken and cleared, so each press can lead to at most one
            // execution.
            QuickCommandResult pressedResult = _pressedResult;
            _pressedResult = null;
            if (_suppressResultMouseUp)
            {
                _suppressResultMouseUp = false;
                e.Handled = true;
                return;
            }

            // Executes only if the release lands on the same result as the press. For example,
            // pressing on one item and releasing on another does nothing.
            if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject)
                != null ||
                FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)
                    ?.DataContext is not QuickCommandResult result ||
                pressedResult == null ||
                !ReferenceEquals(pressedResult.Category, result.Category) ||
                !ReferenceEquals(pressedResult.Command, result.Command))
            {
                return;
            }

            e.Handled = true;
            // ExecuteSelected takes its request from the view model, so the released item must be
            // made the selection first.
            ViewModel.SelectedItem = result;
            ExecuteSelected();
        }

        private void OnExecuteClicked(object sender, RoutedEventArgs e)
        {
            ExecuteSelected();
        }

        private void OnFavoriteClicked(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click stays with the button, then focus returns to the search
            // box.
            e.Handled = true;
            if (sender is FrameworkElement { DataContext: QuickCommandResult result })
            {
                ViewModel.ToggleFavorite(result);
            }

            FocusSearch();
        }

        private void ExecuteSelected()
        {
            if (_disposed || _submittedThisSession || _isExecuting ||
                !ViewModel.IsSessionActive)
            {
                return;
            }

            // If the view model refuses, nothing was begun, so CompleteSubmission is skipped and
            // focus simply returns to the search box.
            if (!ViewModel.TryBeginSubmission(out QuickCommandResult request, _isImeComposing))
            {
                FocusSearch();
                return;
            }

            // While the delegate runs, this flag blocks re-entry and stops deactivation from
            // dismissing the window.
            _isExecuting = true;
            bool submitted = false;
            string feedback = null;
            try
            {
                submitted = _execute(request, out feedback);
                if (submitted)
                {
                    _submittedThisSession = true;
                    CommandSubmitted?.Invoke(this, new QuickCommandSubmittedEventArgs(feedback));
                }
            }
            catch (Exception ex)
            {
                // A thrown exception is logged and its message turned into feedback; submitted
                // stays false.
                Serilog.Log.Error(ex, "快捷命令浮层提交命令失败 {CommandId}", request.CommandId);
                feedback = "命令未能提交：" + ex.Message;
            }
            finally
            {
                _isExecuting = false;
                // Runs after every begun submission, including a throwing one, so the view model
                // always hears the outcome.
                ViewModel.CompleteSubmission(submitted, feedback);
            }

            if (!submitted)
            {
                // After a refused or failed submission, focus returns to the search box so the
                // user can try again.
                FocusSearch();
            }
        }

        private void RequestClose()
        {
            if (_disposed || _requestingClose)
            {
                return;
            }

            _requestingClose = true;
            try
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                _requestingClose = false;
            }
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closePermanently)
            {
                return;
            }

            // A system close or Alt+F4 is cancelled and turned into CloseRequested, so the window
            // object stays usable.
            e.Cancel = true;
            RequestClose();
        }

        private void OnDeactivated(object sender, EventArgs e)
        {
            // Ignored while closing or executing, and once the session has ended, so the owner's
            // own actions do not cause a dismissal.
            if (!_disposed && !_requestingClose && !_isExecuting && IsVisible &&
                ViewModel.IsSessionActive)
            {
                DismissRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private static T FindAncestor<T>(DependencyObject current)
            where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T result)
                {
                    return result;
                }

                // Content elements such as Run are not Visuals, which VisualTreeHelper.GetParent
                // rejects, so their logical Parent is followed instead.
                current = current is FrameworkContentElement content
                    ? content.Parent
                    : VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        public void ClosePermanently()
        {
            if (_disposed)
            {
                return;
            }

            // The flag must be set before Close so OnClosing lets the close through. Closed also
            // calls Dispose, so the explicit Dispose below returns early if that has already run.
            _closePermanently = true;
            EndSession();
            Close();
            Dispose();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set first, so repeated calls and any queued focus callback become no-ops.
            _disposed = true;
            _focusRequest?.Abort();
            TextCompositionManager.RemovePreviewTextInputStartHandler(
                SearchTextBox, OnTextCompositionStarted);
            TextCompositionManager.RemovePreviewTextInputUpdateHandler(
                SearchTextBox, OnTextCompositionUpdated);
            TextCompositionManager.RemovePreviewTextInputHandler(
                SearchTextBox, OnTextCompositionCompleted);
            Loaded -= OnLoaded;
            Closing -= OnClosing;
            Closed -= OnClosed;
            Deactivated -= OnDeactivated;
            ViewModel.Dispose();
        }
    }
}
