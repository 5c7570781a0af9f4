/*
 * A content container that, while IsBusy is true, sets two read-only states. IsContentBlocked
 * turns on at once when BlockInteraction is also true. IsBusyVisible turns on only after the busy
 * period has lasted DisplayAfter and while the control is loaded and visible. Changes to IsBusy,
 * BlockInteraction or DisplayAfter, the dispatcher timer, Loaded, Unloaded and visibility changes
 * all lead back into UpdateBlocked or UpdateVisibility. Starting a block remembers keyboard focus
 * held inside this control and closes drop-downs and popups beneath it; ending a block queues a
 * version-guarded focus restore. IsBlocking lets callers test whether any ancestor indicator is
 * blocking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

#nullable enable
namespace Alrato.UI.Wpf.Toolkit
{
    /// <summary>
    /// 表示一个可阻止焦点进入遮罩下方 WPF 内容树的繁忙指示容器。
    /// </summary>
    public class BusyIndicator : ContentControl
    {
        /// <summary>
        /// Drives the deferred show; its interval is set to the time still left until DisplayAfter
        /// is reached.
        /// </summary>
        private readonly DispatcherTimer _displayTimer;
        /// <summary>
        /// Measures the current busy period; restarted when IsBusy becomes true and reset to zero
        /// when it becomes false.
        /// </summary>
        private readonly Stopwatch _busyTime = new Stopwatch();
        /// <summary>
        /// Element inside this control that had keyboard focus when blocking began; null when focus
        /// was elsewhere.
        /// </summary>
        private IInputElement? _previousFocus;
        /// <summary>
        /// Incremented on every change of the blocked state so that a focus restore queued by an
        /// earlier unblock can detect it is stale.
        /// </summary>
        private int _focusVersion;
        /// <summary>
        /// Private key, so IsBusyVisible is written only by UpdateVisibility and OnUnloaded.
        /// </summary>
        private static readonly DependencyPropertyKey IsBusyVisiblePropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(IsBusyVisible), typeof(bool), typeof(BusyIndicator),
                new PropertyMetadata(false));

        /// <summary>
        /// Private key, so IsContentBlocked is written only by UpdateBlocked.
        /// </summary>
        private static readonly DependencyPropertyKey IsContentBlockedPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(IsContentBlocked), typeof(bool), typeof(BusyIndicator),
                new PropertyMetadata(false));

        /// <summary>繁忙遮罩实际显示状态。</summary>
        public static readonly DependencyProperty IsBusyVisibleProperty = IsBusyVisiblePropertyKey.DependencyProperty;

        /// <summary>繁忙拦截已经生效的状态。</summary>
        public static readonly DependencyProperty IsContentBlockedProperty = IsContentBlockedPropertyKey.DependencyProperty;

        /// <summary>指示是否处于繁忙状态。</summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(BusyIndicator),
            new PropertyMetadata(false, OnBusyChanged));

        /// <summary>指示繁忙期间是否拦截底层内容交互。</summary>
        public static readonly DependencyProperty BlockInteractionProperty = DependencyProperty.Register(
            nameof(BlockInteraction), typeof(bool), typeof(BusyIndicator),
            new PropertyMetadata(true, OnBlockInteractionChanged));

        /// <summary>繁忙多久后才显示指示器。</summary>
        public static readonly DependencyProperty DisplayAfterProperty = DependencyProperty.Register(
            nameof(DisplayAfter), typeof(TimeSpan), typeof(BusyIndicator),
            new PropertyMetadata(TimeSpan.FromMilliseconds(100), OnDisplayAfterChanged),
            value => (TimeSpan)value >= TimeSpan.Zero);

        /// <summary>繁忙指示器默认显示的消息。</summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
            nameof(Message), typeof(string), typeof(BusyIndicator),
            new PropertyMetadata("正在处理…"));

        static BusyIndicator()
        {
            // Makes the control look up its default style keyed by its own type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(typeof(BusyIndicator)));
        }

        /// <summary>
        /// 初始化 <see cref="BusyIndicator"/> 的新实例。
        /// </summary>
        public BusyIndicator()
        {
            // Bound to this control's dispatcher, so ticks run on the UI thread.
            _displayTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
            _displayTimer.Tick += OnDisplayTimerTick;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnVisibilityChanged;
        }

        /// <summary>
        /// 获取或设置一个值，该值指示是否处于繁忙状态。
        /// </summary>
        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        /// <summary>
        /// 获取或设置繁忙期间是否拦截底层内容交互。
        /// </summary>
        public bool BlockInteraction
        {
            get => (bool)GetValue(BlockInteractionProperty);
            set => SetValue(BlockInteractionProperty, value);
        }

        /// <summary>
        /// 获取或设置繁忙多久后才显示指示器。
        /// </summary>
        public TimeSpan DisplayAfter
        {
            get => (TimeSpan)GetValue(DisplayAfterProperty);
            set => SetValue(DisplayAfterProperty, value);
        }

        /// <summary>
        /// 获取或设置繁忙指示器默认消息。
        /// </summary>
        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        /// <summary>
        /// 获取繁忙指示器实际显示的值。
        /// </summary>
        public bool IsBusyVisible => (bool)GetValue(IsBusyVisibleProperty);

        /// <summary>
        /// 获取繁忙交互拦截当前是否已经生效。
        /// </summary>
        public bool IsContentBlocked => (bool)GetValue(IsContentBlockedProperty);

        private static void OnBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var indicator = (BusyIndicator)d;
            // Restart zeroes and starts timing, so each new busy period counts toward DisplayAfter
            // from zero.
            if ((bool)e.NewValue)
                indicator._busyTime.Restart();
            else
                indicator._busyTime.Reset();
            // Both updates read the new IsBusy value; blocking is applied before visibility is
            // recomputed.
            indicator.UpdateBlocked();
            indicator.UpdateVisibility();
        }
        private static void OnBlockInteractionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((BusyIndicator)d).UpdateBlocked();
        private static void OnDisplayAfterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((BusyIndicator)d).UpdateVisibility();

        private void UpdateBlocked()
        {
            // For example, IsBusy true with BlockInteraction false leaves content unblocked, while
            // the indicator can still become visible.
            var shouldBlock = IsBusy && BlockInteraction;
            // Returning on an unchanged state leaves _focusVersion and _previousFocus untouched on
            // repeated calls.
            if (shouldBlock == IsContentBlocked)
                return;

            var version = ++_focusVersion;
            if (shouldBlock)
            {
                var focused = Keyboard.FocusedElement;
                // Only focus inside this control is remembered; focus outside it is not touched.
                _previousFocus = focused is DependencyObject dependencyObject && IsDescendant(dependencyObject)
                    ? focused
                    : null;
                SetValue(IsContentBlockedPropertyKey, true);
                // Runs after the blocked flag is set, so open drop-downs and popups beneath the
                // mask are closed while blocking is in effect.
                CloseOpenPopups();
            }
            else
            {
                // The saved element is taken and cleared before the flag changes, so a later block
                // starts with no stale focus.
                var previous = _previousFocus;
                _previousFocus = null;
                SetValue(IsContentBlockedPropertyKey, false);
                // Deferred to the dispatcher at Input priority; the captured version lets the
                // restore detect a block or unblock that happens before it runs.
                if (previous != null)
                    Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => RestoreFocus(previous, version)));
            }
        }

        private void RestoreFocus(IInputElement previous, int version)
        {
            // Gives up if the blocked state changed after queuing, if the control is blocked
            // again, or if it is hidden.
            if (version != _focusVersion || IsContentBlocked || !IsVisible)
                return;
            // Only a visible, enabled UIElement can receive focus back.
            if (previous is not UIElement element || !element.IsVisible || !element.IsEnabled)
                return;

            var window = Window.GetWindow(this);
            // Focus is restored only within this control's own window, and only while that window
            // is active.
            if (window == null || !window.IsActive || Window.GetWindow(element) != window)
                return;

            // If focus has already moved to something outside this control, other than the window
            // itself, that newer focus is kept; a null focus does not stop the restore.
            if (Keyboard.FocusedElement is DependencyObject currentFocus && currentFocus != window &&
                !IsDescendant(currentFocus))
            {
                return;
            }

            Keyboard.Focus(previous);
        }

        private bool IsDescendant(DependencyObject element)
        {
            while (element != null)
            {
                if (element == this)
                    return true;
                // Visual elements climb by visual parent and others by logical parent, until a
                // parent is null.
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return false;
        }

        internal static bool IsBlocking(DependencyObject? element)
        {
            while (element != null)
            {
                if (element is BusyIndicator indicator && indicator.IsContentBlocked)
                    return true;
                // Tries the visual parent first, then the logical parent, then the templated
                // parent, so an element without one kind of parent can still climb to an enclosing
                // indicator.
                element = (element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : null)
                    ?? LogicalTreeHelper.GetParent(element) ?? (element as FrameworkElement)?.TemplatedParent;
            }
            return false;
        }

        private void CloseOpenPopups()
        {
            // Depth-first walk over both visual and logical children; the visited set stops
            // elements that appear in both trees from being handled twice.
            var pending = new Stack<DependencyObject>();
            var visited = new HashSet<DependencyObject>();
            pending.Push(this);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (!visited.Add(current))
                    continue;

                // SetCurrentValue closes the control without replacing its bindings or local
                // values.
                if (current is MultiLineTextEditor editor && editor.IsOpen)
                    editor.SetCurrentValue(MultiLineTextEditor.IsOpenProperty, false);
                if (current is ComboBox comboBox && comboBox.IsDropDownOpen)
                    comboBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
                if (current is DatePicker datePicker && datePicker.IsDropDownOpen)
                    datePicker.SetCurrentValue(DatePicker.IsDropDownOpenProperty, false);
                if (current is Popup popup && popup.IsOpen)
                    popup.SetCurrentValue(Popup.IsOpenProperty, false);

                if (current is Visual or Visual3D)
                {
                    for (int index = 0, count = VisualTreeHelper.GetChildrenCount(current); index < count; index++)
                        pending.Push(VisualTreeHelper.GetChild(current, index));
                }
                // Logical children reach content that is not among the visual children, so popups
                // found only there are closed as well.
                foreach (var child in LogicalTreeHelper.GetChildren(current))
                    if (child is DependencyObject dependencyObject)
                        pending.Push(dependencyObject);
            }
        }
        private void OnLoaded(object sender, RoutedEventArgs e) => UpdateVisibility();
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _displayTimer.Stop();
            // Hides the indicator at once; Loaded recomputes the state later through
            // UpdateVisibility.
            SetValue(IsBusyVisiblePropertyKey, false);
        }
        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateVisibility();
        private void OnDisplayTimerTick(object? sender, EventArgs e) => UpdateVisibility();
        private void UpdateVisibility()
        {
            // Cancels any pending tick first, so at most one deferred show is scheduled.
            _displayTimer.Stop();
            if (!IsBusy || !IsLoaded || !IsVisible)
            {
                SetValue(IsBusyVisiblePropertyKey, false);
                return;
            }
            // Example: with DisplayAfter at 100 ms and 30 ms spent busy, remaining is 70 ms, so
            // the indicator stays hidden and the timer re-runs this method in 70 ms, when
            // remaining reaches zero or less and it shows. A DisplayAfter of zero shows it
            // immediately.
            var remaining = DisplayAfter - _busyTime.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                SetValue(IsBusyVisiblePropertyKey, true);
                return;
            }
            SetValue(IsBusyVisiblePropertyKey, false);
            // The interval is always positive here, because zero or negative remaining time
            // returned above.
            _displayTimer.Interval = remaining;
            _displayTimer.Start();
        }
    }
}
