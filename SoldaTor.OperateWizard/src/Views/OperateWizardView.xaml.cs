/*
 * Hosts the operate wizard view model and turns keyboard and mouse activity into its position-key
 * navigation. Ctrl+F goes to search, and Escape closes the innermost open menu or dropdown or
 * falls back to the view model and then the host. Other unmodified digit and letter keys become
 * position keys for the view model. Whenever focus, visibility, popups or view-model state change,
 * the view re-checks whether it may own position input and pushes the result through
 * SetPositionInputActive. A dispatcher timer expires partly typed sequences. Hint refreshes are
 * merged into one deferred pass that writes PositionKeyHint attached values onto realized buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SoldaTor.OperateWizard.Controls;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.ViewModels;

namespace SoldaTor.OperateWizard.Views
{
    public partial class OperateWizardView : UserControl, IDisposable
    {
        /// <summary>
        /// Runs at Input priority on this view's dispatcher. Each arming sets its interval to the
        /// sequence time remaining, so one tick means the pending sequence has timed out.
        /// </summary>
        private readonly DispatcherTimer _positionSequenceTimer;
        /// <summary>
        /// Groups whose PropertyChanged this view is subscribed to, kept so the handlers can be
        /// removed when Groups is replaced or on Dispose.
        /// </summary>
        private readonly HashSet<GroupModel> _positionHintGroups = new HashSet<GroupModel>();
        /// <summary>
        /// At most one hint refresh is pending at a time. The queued action clears this field when
        /// it runs.
        /// </summary>
        private DispatcherOperation _positionHintRefresh;
        private DispatcherOperation _navigationFocusRequest;
        /// <summary>
        /// Stays true while a focus request cannot run yet because the view is not loaded or
        /// visible, so OnPositionInputLoaded can issue it again.
        /// </summary>
        private bool _navigationFocusRequested;
        /// <summary>
        /// Menus that raised Opened and not yet Closed. While any is open, the view still counts as
        /// holding the keyboard but gives up position input.
        /// </summary>
        private readonly HashSet<ContextMenu> _openContextMenus = new HashSet<ContextMenu>();
        /// <summary>
        /// Scroll position of the normal list, saved when search starts and restored when it ends.
        /// _wasSearching detects those two transitions.
        /// </summary>
        private double _normalModeScrollOffset;
        private bool _wasSearching;
        private bool _disposed;

        public OperateWizardView(OperateWizardViewModel viewModel)
        {
            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = ViewModel;
            _positionSequenceTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher);
            _positionSequenceTimer.Tick += OnPositionSequenceTick;
            ViewModel.PositionMappingChanged += OnPositionMappingChanged;
            Loaded += OnPositionInputLoaded;
            IsVisibleChanged += OnPositionInputVisibilityChanged;
            GotKeyboardFocus += OnKeyboardFocusChanged;
            LostKeyboardFocus += OnKeyboardFocusChanged;
            // The refresh this queues is skipped because the view is not loaded yet. The Loaded
            // handler queues the first real one.
            ObservePositionHintGroups();
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Host callback that should return true only if it actually took focus. Escape and wizard
        /// submission treat any other result as "focus stayed here".
        /// </summary>
        public Func<bool> ReturnFocusToHost { get; set; }

        public OperateWizardViewModel ViewModel { get; }

        public event EventHandler DisplaySettingsRequested;

        public event EventHandler QuickCommandsRequested;

        /// <summary>
        /// Counts open popups, dropdowns and tracked context menus as well as focus inside the
        /// view, so Escape is still handled while one of them holds the keyboard.
        /// </summary>
        public bool IsKeyboardInputScopeActive => IsVisible
            && (IsKeyboardFocusWithin || FavoritePickerPopup?.IsOpen == true
                || SecondControlComboBox?.IsDropDownOpen == true || _openContextMenus.Any(menu => menu.IsOpen));

        /// <summary>
        /// Peels off one layer per call, in this order: context menu, then dropdown, then the view
        /// model's own escape handling, then the host. Returning false leaves the key unhandled,
        /// either because the view is out of scope or because the host declined focus.
        /// </summary>
        public bool TryHandleEscape()
        {
            if (!IsKeyboardInputScopeActive)
            {
                return false;
            }

            var openContextMenu = _openContextMenus.FirstOrDefault(item => item.IsOpen);
            if (openContextMenu != null)
            {
                openContextMenu.IsOpen = false;
            }
            else if (SecondControlComboBox.IsDropDownOpen)
            {
                SecondControlComboBox.IsDropDownOpen = false;
            }
            else if (!ViewModel.TryHandleEscape())
            {
                if (ReturnFocusToHost?.Invoke() != true)
                {
                    return false;
                }

                ViewModel.SetPositionInputActive(false);
            }

            return true;
        }

        /// <summary>
        /// Merges repeated requests into one Loaded-priority operation. The flag is set before the
        /// pending check, so a call made while one is queued is covered by that one.
        /// </summary>
        public void RequestNavigationFocus()
        {
            if (_disposed)
            {
                return;
            }

            _navigationFocusRequested = true;
            if (_navigationFocusRequest?.Status == DispatcherOperationStatus.Pending)
            {
                return;
            }

            _navigationFocusRequest = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                _navigationFocusRequest = null;
                // If the view is not loaded or visible, the flag stays set and
                // OnPositionInputLoaded calls this method again later.
                if (!_navigationFocusRequested || _disposed || !IsLoaded || !IsVisible)
                {
                    return;
                }

                _navigationFocusRequested = false;
                TryFocusNavigation();
            }));
        }

        /// <summary>
        /// Refuses while a dropdown, the favorite picker or a context menu is open, so focus is not
        /// pulled out from under them. It cancels any partly typed sequence and returns true only
        /// if keyboard focus really landed on this control.
        /// </summary>
        public bool TryFocusNavigation()
        {
            if (_disposed || !IsLoaded || !IsVisible
                || SecondControlComboBox.IsDropDownOpen || ViewModel.IsFavoritePickerOpen
                || _openContextMenus.Any(menu => menu.IsOpen))
            {
                return false;
            }

            ViewModel.CancelPositionSequence();
            Focus();
            UpdatePositionInputScope();
            return Keyboard.FocusedElement == this;
        }

        /// <summary>
        /// A click on empty space takes navigation focus only when position mapping is enabled. The
        /// walk stops at this view, and if any ancestor on the way is an interactive control, the
        /// click is left to that control.
        /// </summary>
        private void OnNavigationPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!ViewModel.PositionMappingEnabled || !(e.OriginalSource is DependencyObject element))
            {
                return;
            }

            for (var current = element; current != null && current != this; current = ParentOf(current))
            {
                if (current is ButtonBase or TextBoxBase or PasswordBox or ComboBox
                    or MenuItem or Thumb or ScrollBar or Slider)
                {
                    return;
                }
            }

            TryFocusNavigation();
        }

        /// <summary>
        /// Requires focus inside the view but not in a text box, combo box or menu item. Typed
        /// characters there belong to that control, not to position mapping.
        /// </summary>
        private bool CanOwnPositionInput => IsLoaded && IsVisible && IsKeyboardFocusWithin
            && !SecondControlComboBox.IsDropDownOpen && !ViewModel.IsFavoritePickerOpen
            && !_openContextMenus.Any(menu => menu.IsOpen)
            && !IsEditingControl(Keyboard.FocusedElement as DependencyObject);

        private void UpdatePositionInputScope()
        {
            if (_disposed)
            {
                return;
            }

            ViewModel.SetPositionInputActive(CanOwnPositionInput);
            QueuePositionHintRefresh();
        }

        /// <summary>
        /// Restarts the timer from the sequence time remaining. A zero or negative remainder
        /// becomes 1 ms so the tick still fires and expires the sequence. The timer only runs while
        /// the view is loaded and visible.
        /// </summary>
        private void OnPositionMappingChanged(object sender, EventArgs e)
        {
            _positionSequenceTimer.Stop();
            if (IsLoaded && IsVisible && ViewModel.HasPositionSequence)
            {
                _positionSequenceTimer.Interval = ViewModel.PositionSequenceRemaining > TimeSpan.Zero
                    ? ViewModel.PositionSequenceRemaining
                    : TimeSpan.FromMilliseconds(1);
                _positionSequenceTimer.Start();
            }

            QueuePositionHintRefresh();
        }

        private void OnPositionSequenceTick(object sender, EventArgs e)
        {
            // Stopped first so the timer does not repeat. It is re-armed only if a sequence is
            // still pending after expiry.
            _positionSequenceTimer.Stop();
            ViewModel.ExpirePositionSequence();
            if (ViewModel.HasPositionSequence)
            {
                OnPositionMappingChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Handles both gaining and losing focus. Position input is switched off at once when focus
        /// leaves the view (NewFocus null or outside) or enters an editing control, so no key is
        /// misread before the deferred re-check runs after focus has settled.
        /// </summary>
        private void OnKeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(e.NewFocus is DependencyObject newFocus) || !BelongsToView(newFocus) || IsEditingControl(newFocus))
            {
                ViewModel.SetPositionInputActive(false);
            }
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(UpdatePositionInputScope));
        }

        private void OnPositionInputLoaded(object sender, RoutedEventArgs e)
        {
            UpdatePositionInputScope();
            if (_navigationFocusRequested)
            {
                RequestNavigationFocus();
            }
        }

        private void OnPositionInputVisibilityChanged(
            object sender, DependencyPropertyChangedEventArgs e) => UpdatePositionInputScope();

        /// <summary>
        /// Refreshes the scope first so a stale active flag is not trusted. Keys with any modifier
        /// and IME or dead-key input are left alone.
        /// </summary>
        private bool TryHandlePositionKey(KeyEventArgs e)
        {
            UpdatePositionInputScope();
            if (!ViewModel.IsPositionMappingActive || Keyboard.Modifiers != ModifierKeys.None
                || e.Key is Key.System or Key.ImeProcessed or Key.DeadCharProcessed)
            {
                return false;
            }

            var position = ToPositionKey(e.Key);
            if (position == null)
            {
                return false;
            }
            // An auto-repeat of a mapped key is swallowed without acting, so holding a key does
            // not enter it several times.
            if (e.IsRepeat)
            {
                return true;
            }

            var handled = ViewModel.TryHandlePositionKey(position, out var group, out var submittedWizard);
            if (group != null)
            {
                // Deferred to Loaded priority so the expanded group has been laid out. It then
                // scrolls only the group's top RowHeight into view, which is its header row, not
                // the whole expanded body.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    if (!_disposed && IsVisible && group.IsTemporarilyExpanded
                        && GroupItemsControl.ItemContainerGenerator.ContainerFromItem(group) is FrameworkElement container)
                    {
                        container.BringIntoView(new Rect(
                            0, 0, container.ActualWidth, Math.Min(container.ActualHeight, ViewModel.RowHeight)));
                    }
                }));
            }

            // After a wizard is submitted, focus goes back to the host. Position input is switched
            // off only if the host accepted focus.
            if (submittedWizard && ReturnFocusToHost?.Invoke() == true)
            {
                ViewModel.SetPositionInputActive(false);
            }

            return handled;
        }

        /// <summary>
        /// Relies on the Key enum holding D0–D9, NumPad0–NumPad9 and A–Z as unbroken runs. For
        /// example D7 gives "7", NumPad3 gives "3" and C gives "C". Any other key gives null.
        /// </summary>
        private static string ToPositionKey(Key key)
        {
            if (key >= Key.D0 && key <= Key.D9)
            {
                return ((int)key - (int)Key.D0).ToString(CultureInfo.InvariantCulture);
            }

            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                return ((int)key - (int)Key.NumPad0).ToString(CultureInfo.InvariantCulture);
            }

            return key >= Key.A && key <= Key.Z ? ((char)('A' + (key - Key.A))).ToString() : null;
        }

        /// <summary>
        /// Skipped before load and while one refresh is already queued, so a burst of changes
        /// produces one pass at Loaded priority, after layout.
        /// </summary>
        private void QueuePositionHintRefresh()
        {
            if (_disposed || !IsLoaded || _positionHintRefresh?.Status == DispatcherOperationStatus.Pending)
            {
                return;
            }

            _positionHintRefresh = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                _positionHintRefresh = null;
                if (!_disposed)
                {
                    RefreshPositionHints();
                }
            }));
        }

        /// <summary>
        /// Only realized containers are visited, because ContainerFromItem returns null for items
        /// without a generated container. Main-task buttons and group toggles show the root hint,
        /// and command buttons show their in-group hint. A command's sequence text joins both keys,
        /// e.g. group hint A and command hint 3 give "A → 3".
        /// </summary>
        private void RefreshPositionHints()
        {
            foreach (var button in VisualDescendants<Button>(MainTasksItemsControl))
            {
                if (button.CommandParameter is ButtonModel wizard)
                {
                    var hint = ViewModel.GetMainTaskPositionHint(wizard);
                    SetPositionHint(button, hint, ViewModel.IsRootPositionHintActive, hint);
                }
            }

            foreach (var group in GroupItemsControl.Items.OfType<GroupModel>())
            {
                if (GroupItemsControl.ItemContainerGenerator.ContainerFromItem(group) is not DependencyObject container)
                {
                    continue;
                }

                foreach (var button in VisualDescendants<Button>(container))
                {
                    if (ReferenceEquals(button.Command, ViewModel.ToggleGroupCommand))
                    {
                        var hint = ViewModel.GetGroupPositionHint(group);
                        SetPositionHint(button, hint, ViewModel.IsRootPositionHintActive, hint);
                    }
                    else if (ReferenceEquals(button.Command, ViewModel.ExecuteCommand)
                        && button.CommandParameter is ButtonModel command)
                    {
                        var hint = ViewModel.GetCommandPositionHint(group, command);
                        var sequence = ViewModel.GetGroupPositionHint(group) + " → " + hint;
                        SetPositionHint(button, hint, ViewModel.IsCommandPositionHintActive(group), sequence);
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty key turns the hint off and clears the sequence text. A non-empty key is
        /// active only when the caller's flag is set, and its sequence text is the fixed prefix
        /// followed by the sequence.
        /// </summary>
        private static void SetPositionHint(Button button, string key, bool isActive, string sequence)
        {
            PositionKeyHint.SetText(button, key);
            PositionKeyHint.SetIsActive(button, isActive && !string.IsNullOrEmpty(key));
            PositionKeyHint.SetSequenceText(button, string.IsNullOrEmpty(key)
                ? string.Empty : "位置键：" + sequence);
        }

        /// <summary>
        /// Old handlers are detached before new ones are attached, so a replaced Groups collection
        /// leaves no stale subscriptions. The set's Add also stops a group listed twice from being
        /// subscribed twice.
        /// </summary>
        private void ObservePositionHintGroups()
        {
            foreach (var group in _positionHintGroups)
            {
                group.PropertyChanged -= OnPositionHintGroupChanged;
            }
            _positionHintGroups.Clear();

            foreach (var group in ViewModel.Groups)
            {
                if (_positionHintGroups.Add(group))
                {
                    group.PropertyChanged += OnPositionHintGroupChanged;
                }
            }

            QueuePositionHintRefresh();
        }

        /// <summary>
        /// Only expansion changes matter, because they decide which command buttons exist in the
        /// visual tree.
        /// </summary>
        private void OnPositionHintGroupChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GroupModel.IsEffectivelyExpanded))
            {
                QueuePositionHintRefresh();
            }
        }

        /// <summary>
        /// Walks up with ParentOf and includes the element itself.
        /// </summary>
        private bool BelongsToView(DependencyObject element)
        {
            for (var current = element; current != null; current = ParentOf(current))
            {
                if (current == this)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Treats combo boxes and menu items as editing controls too. Any match on the element or
        /// its ancestors counts.
        /// </summary>
        private static bool IsEditingControl(DependencyObject element)
        {
            for (var current = element; current != null; current = ParentOf(current))
            {
                if (current is TextBoxBase or PasswordBox or ComboBox or MenuItem)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements such as
        /// content elements use their logical parent instead.
        /// </summary>
        private static DependencyObject ParentOf(DependencyObject element) =>
            element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);

        /// <summary>
        /// Lazy depth-first pre-order walk that yields a parent before its children.
        /// </summary>
        private static IEnumerable<T> VisualDescendants<T>(DependencyObject root) where T : DependencyObject
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                var child = VisualTreeHelper.GetChild(root, index);
                if (child is T item)
                {
                    yield return item;
                }

                foreach (var descendant in VisualDescendants<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System with the real key in SystemKey. Ctrl+F matches
            // only when Ctrl is the sole modifier.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchTextBox.Focus();
                SearchTextBox.SelectAll();
                e.Handled = true;
            }
            else if (key == Key.Escape)
            {
                e.Handled = TryHandleEscape();
            }
            else
            {
                // The raw e.Key is passed on, so Alt+letter arrives as Key.System and is rejected
                // there.
                e.Handled = TryHandlePositionKey(e);
            }
        }

        private void DisplaySettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Position input is switched off before the host is told, so keys typed while the host
            // reacts are not mapped.
            ViewModel.SetPositionInputActive(false);
            DisplaySettingsRequested?.Invoke(this, EventArgs.Empty);
        }

        private void QuickCommandsButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SetPositionInputActive(false);
            QuickCommandsRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A click on the combo body cycles the selection instead of opening the list. Clicks on
        /// its ToggleButton part keep the default dropdown behavior. With 3 items and index 2,
        /// (2+1)%3 gives 0 and wraps. With no selection, index -1 becomes 0. An empty list returns
        /// early, which also avoids a modulo by zero.
        /// </summary>
        private void ComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ComboBox comboBox) || !comboBox.IsEnabled || comboBox.Items.Count == 0)
            {
                return;
            }

            var position = e.GetPosition(comboBox);
            var hitTestResult = VisualTreeHelper.HitTest(comboBox, position);
            if (hitTestResult == null || FindParent<ToggleButton>(hitTestResult.VisualHit) != null)
            {
                return;
            }

            comboBox.SelectedIndex = (comboBox.SelectedIndex + 1) % comboBox.Items.Count;
            e.Handled = true;
        }

        /// <summary>
        /// Searches only visual ancestors, starting above the child, so the child itself never
        /// matches.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T typedParent)
                {
                    return typedParent;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A replaced Groups collection needs fresh group subscriptions. It also falls through
            // to the scope update below.
            if (e.PropertyName == nameof(OperateWizardViewModel.Groups))
            {
                ObservePositionHintGroups();
            }

            if (e.PropertyName is nameof(OperateWizardViewModel.IsSearching)
                or nameof(OperateWizardViewModel.SearchText)
                or nameof(OperateWizardViewModel.IsFavoritePickerOpen)
                or nameof(OperateWizardViewModel.PositionMappingEnabled)
                or nameof(OperateWizardViewModel.Groups)
                or nameof(OperateWizardViewModel.CommandViewMode))
            {
                // A partly typed sequence is dropped once search text or the favorite picker takes
                // over the keyboard.
                if (ViewModel.IsSearching || ViewModel.IsFavoritePickerOpen
                    || !string.IsNullOrEmpty(ViewModel.SearchText))
                {
                    ViewModel.CancelPositionSequence();
                }
                UpdatePositionInputScope();
            }

            if (!string.Equals(e.PropertyName, nameof(OperateWizardViewModel.IsSearching), StringComparison.Ordinal))
            {
                return;
            }

            if (ViewModel.IsSearching && !_wasSearching)
            {
                _normalModeScrollOffset = GroupScrollViewer.VerticalOffset;
            }
            else if (!ViewModel.IsSearching && _wasSearching)
            {
                // Restored at Loaded priority so the normal list has been laid out again.
                // Otherwise the offset could be clamped against the search results' height.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    GroupScrollViewer.ScrollToVerticalOffset(_normalModeScrollOffset);
                }));
            }

            _wasSearching = ViewModel.IsSearching;
        }

        /// <summary>
        /// Stops pending work but keeps subscriptions so the view can load again. The focus flag is
        /// cleared so a later Loaded does not revive a stale request.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            CloseContextMenus();
            _navigationFocusRequested = false;
            _navigationFocusRequest?.Abort();
            _navigationFocusRequest = null;
            _positionSequenceTimer.Stop();
            _positionHintRefresh?.Abort();
            _positionHintRefresh = null;
            ViewModel.SetPositionInputActive(false);
        }

        private void OnContextMenuOpened(object sender, RoutedEventArgs e)
        {
            if (_disposed || !(sender is ContextMenu menu))
            {
                return;
            }

            // Position input is switched off because the menu now has the keys. The re-check
            // happens on Closed.
            _openContextMenus.Add(menu);
            ViewModel.SetPositionInputActive(false);
        }

        private void OnContextMenuClosed(object sender, RoutedEventArgs e)
        {
            // Removal runs even after disposal so the set does not keep closed menus.
            if (sender is ContextMenu menu)
            {
                _openContextMenus.Remove(menu);
            }

            if (!_disposed)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(UpdatePositionInputScope));
            }
        }

        private void CloseContextMenus()
        {
            // The set is copied and cleared before closing, because setting IsOpen to false raises
            // Closed, whose handler would otherwise change the set during enumeration.
            var menus = _openContextMenus.ToArray();
            _openContextMenus.Clear();
            foreach (var menu in menus)
            {
                menu.IsOpen = false;
            }
        }

        /// <summary>
        /// Calling it again has no effect. It detaches every handler the constructor attached and
        /// then disposes the view model, which this view owns.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _navigationFocusRequested = false;
            _navigationFocusRequest?.Abort();
            foreach (var group in _positionHintGroups)
            {
                group.PropertyChanged -= OnPositionHintGroupChanged;
            }
            _positionHintGroups.Clear();
            _positionSequenceTimer.Stop();
            _positionSequenceTimer.Tick -= OnPositionSequenceTick;
            _positionHintRefresh?.Abort();
            ViewModel.PositionMappingChanged -= OnPositionMappingChanged;
            Loaded -= OnPositionInputLoaded;
            IsVisibleChanged -= OnPositionInputVisibilityChanged;
            GotKeyboardFocus -= OnKeyboardFocusChanged;
            LostKeyboardFocus -= OnKeyboardFocusChanged;
            ReturnFocusToHost = null;
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            Unloaded -= OnUnloaded;
            CloseContextMenus();
            ViewModel.Dispose();
        }
    }

    /// <summary>
    /// Carries the feedback text given at construction. It is read-only.
    /// </summary>
    public sealed class QuickCommandSubmittedEventArgs : EventArgs
    {
        public QuickCommandSubmittedEventArgs(string feedback) => Feedback = feedback;
        public string Feedback { get; }
    }
}
