/*
 * Attaches inline input feedback to WPF controls: setting the attached Enable property creates a
 * per-element State that watches the element's Validation errors, keyboard focus, visibility and
 * mouse hover, and shows a popup under the element with the current message. Refresh merges three
 * sources in priority order: an error set through SetError, then the first WPF validation error,
 * then a notice from SetNotice. It writes the read-only HasError and Message properties, then asks
 * State to recolour the template's accent border and open or close the popup. For a DatePicker,
 * State also keeps rejected typed text as a draft, puts it back after the picker resets its text
 * box, and offers CommitDate and CancelDate to parse and push, or revert, that text. State hooks
 * events only while the element is loaded (Attach/Detach), and Dispose also drops the
 * Loaded/Unloaded hooks when Enable turns off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Alrato.UI.Wpf.Editing
{
    /// <summary>Inline input feedback for Alrato editing controls.</summary>
    public static class InputFeedback
    {
        /// <summary>
        /// Caps the message TextBlock so long messages wrap instead of widening the popup.
        /// </summary>
        private const double MessageMaxWidth = 400;
        private static readonly Thickness MessagePadding = new Thickness(8, 4, 8, 4);
        private static readonly Thickness MessageBorderThickness = new Thickness(1);

        /// <summary>
        /// The keys stay private, so only Refresh writes HasError and Message; outside code sees
        /// them as read-only attached properties.
        /// </summary>
        private static readonly DependencyPropertyKey HasErrorPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly(
                "HasError", typeof(bool), typeof(InputFeedback), new PropertyMetadata(false));

        private static readonly DependencyPropertyKey MessagePropertyKey =
            DependencyProperty.RegisterAttachedReadOnly(
                "Message", typeof(string), typeof(InputFeedback), new PropertyMetadata(string.Empty));

        /// <summary>Read-only flag set while the control reports an input error.</summary>
        public static readonly DependencyProperty HasErrorProperty = HasErrorPropertyKey.DependencyProperty;

        /// <summary>Read-only message shown by the feedback popup.</summary>
        public static readonly DependencyProperty MessageProperty = MessagePropertyKey.DependencyProperty;

        /// <summary>Enables inline input feedback for a control.</summary>
        public static readonly DependencyProperty EnableProperty = DependencyProperty.RegisterAttached(
            "Enable", typeof(bool), typeof(InputFeedback), new PropertyMetadata(false, OnEnableChanged));

        /// <summary>
        /// OwnError and Notice both run Refresh on change, so setting either immediately updates
        /// HasError, Message and the popup.
        /// </summary>
        private static readonly DependencyProperty OwnErrorProperty = DependencyProperty.RegisterAttached(
            "OwnError", typeof(string), typeof(InputFeedback), new PropertyMetadata(string.Empty, OnMessageChanged));

        private static readonly DependencyProperty NoticeProperty = DependencyProperty.RegisterAttached(
            "Notice", typeof(string), typeof(InputFeedback), new PropertyMetadata(string.Empty, OnMessageChanged));

        /// <summary>
        /// Holds the State created while Enable is true; it is cleared when Enable turns off.
        /// </summary>
        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(State), typeof(InputFeedback));

        /// <summary>Gets whether inline input feedback is enabled.</summary>
        public static bool GetEnable(DependencyObject element) => (bool)element.GetValue(EnableProperty);

        /// <summary>Enables or disables inline input feedback for a control.</summary>
        public static void SetEnable(DependencyObject element, bool value) => element.SetValue(EnableProperty, value);

        /// <summary>Gets whether the control currently reports a real input error.</summary>
        public static bool GetHasError(DependencyObject element)
        {
            // Refreshing first makes the value reflect the current Validation errors even when no
            // State is observing them, for example while Enable is false.
            Refresh(element);
            return (bool)element.GetValue(HasErrorProperty);
        }

        /// <summary>Gets the current feedback message.</summary>
        public static string GetMessage(DependencyObject element)
        {
            Refresh(element);
            return (string)element.GetValue(MessageProperty);
        }

        /// <summary>
        /// The two setters keep at most one of OwnError and Notice non-empty. Each write triggers
        /// Refresh, and a WPF validation error can still outrank a notice.
        /// </summary>
        internal static void SetError(FrameworkElement element, string message)
        {
            element.SetValue(NoticeProperty, string.Empty);
            element.SetValue(OwnErrorProperty, message);
        }

        internal static void SetNotice(FrameworkElement element, string message)
        {
            element.SetValue(OwnErrorProperty, string.Empty);
            element.SetValue(NoticeProperty, message);
        }

        internal static void Clear(FrameworkElement element)
        {
            // ClearValue raises a change only if a value actually changes. The explicit Refresh
            // below still recomputes when both were already empty, picking up any current
            // Validation errors.
            element.ClearValue(OwnErrorProperty);
            element.ClearValue(NoticeProperty);
            Refresh(element);
        }

        /// <summary>
        /// Leaves any OwnError in place; only the notice is removed.
        /// </summary>
        internal static void ClearNotice(FrameworkElement element) => element.ClearValue(NoticeProperty);

        internal static bool CommitDate(DatePicker picker)
        {
            // Without a State (Enable off), no parsing happens, and commit succeeds only when WPF
            // validation reports no error.
            return picker.GetValue(StateProperty) is State state ? state.CommitDate() : !Validation.GetHasError(picker);
        }

        internal static void CancelDate(DatePicker picker)
        {
            if (picker.GetValue(StateProperty) is State state) state.CancelDate();
        }

        internal static bool HasDateDraft(DatePicker picker)
        {
            // Without a State, a draft exists when the editor text differs from the formatted
            // SelectedDate.
            return picker.GetValue(StateProperty) is State state
                ? state.HasDateDraft
                : State.HasUncommittedDateText(picker);
        }

        private static void OnMessageChanged(DependencyObject element, DependencyPropertyChangedEventArgs args) => Refresh(element);

        /// <summary>
        /// Any previous State is disposed before it is replaced, so its event hooks and popup are
        /// released.
        /// </summary>
        private static void OnEnableChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            if (element is not FrameworkElement owner) return;
            if (owner.GetValue(StateProperty) is State state) state.Dispose();
            owner.ClearValue(StateProperty);
            if ((bool)args.NewValue)
            {
                State created = new State(owner);
                owner.SetValue(StateProperty, created);
                created.Start();
            }
            Refresh(owner);
        }

        /// <summary>
        /// Priority example: with OwnError "X", a validation error "Y" and Notice "Z", Message is
        /// "X" and HasError is true; with OwnError empty it is "Y"; with neither error it is "Z"
        /// and HasError is false.
        /// </summary>
        private static void Refresh(DependencyObject element)
        {
            string ownError = (string)element.GetValue(OwnErrorProperty);
            ReadOnlyObservableCollection<ValidationError> errors = Validation.GetErrors(element);
            string error = ownError.Length > 0
                ? ownError
                : errors.Count > 0 ? Describe(errors[0].ErrorContent) : string.Empty;
            string message = error.Length > 0 ? error : (string)element.GetValue(NoticeProperty);
            element.SetValue(HasErrorPropertyKey, error.Length > 0);
            element.SetValue(MessagePropertyKey, message);
            // Refresh computes the values even without a State; only the accent and popup need
            // one.
            if (element.GetValue(StateProperty) is State state) state.Update();
        }

        /// <summary>
        /// An exception from a conversion or validation rule reports its inner exception's message
        /// when there is one, after a fixed prefix. Null content gives a fixed fallback text.
        /// </summary>
        private static string Describe(object content)
        {
            if (content is Exception exception) return "输入未被接受：" + (exception.InnerException ?? exception).Message;
            return content?.ToString() ?? "输入无效。";
        }

        /// <summary>
        /// Per-element listener that owns the popup and the accent overrides, and for a DatePicker,
        /// the draft-text bookkeeping.
        /// </summary>
        private sealed class State : IDisposable
        {
            private readonly FrameworkElement _owner;
            /// <summary>
            /// These descriptors let AddValueChanged observe Validation.HasError and
            /// Validation.Errors on the owner.
            /// </summary>
            private readonly DependencyPropertyDescriptor _hasError = DependencyPropertyDescriptor.FromProperty(Validation.HasErrorProperty, typeof(FrameworkElement));
            private readonly DependencyPropertyDescriptor _errors = DependencyPropertyDescriptor.FromProperty(Validation.ErrorsProperty, typeof(FrameworkElement));
            /// <summary>
            /// The errors collection currently subscribed to, tracked so the handler can move when
            /// Validation hands out a different collection.
            /// </summary>
            private INotifyCollectionChanged _observedErrors;
            private Popup _popup;
            private TextBlock _text;
            private Border _border, _accent;
            /// <summary>
            /// These flags record whether this code set an accent brush, so restoring only clears
            /// brushes it set, never a brush set locally elsewhere.
            /// </summary>
            private bool _accentOverridden;
            private Border _dateTextAccent;
            private bool _dateTextAccentOverridden;
            private bool _attached;
            /// <summary>
            /// Holds text the picker rejected, kept until a valid edit, a selection, a commit or a
            /// cancel, and across unload so Attach can restore it.
            /// </summary>
            private string _invalidDateText;
            /// <summary>
            /// True between DateValidationError and the queued restore running.
            /// </summary>
            private bool _dateValidationInFlight;
            /// <summary>
            /// True while this code writes the text box itself, so OnDateTextChanged ignores those
            /// writes.
            /// </summary>
            private bool _restoringDateDraft;
            /// <summary>
            /// Bumped by every edit, selection, commit or cancel, so an older queued restore sees a
            /// mismatch and does nothing.
            /// </summary>
            private int _dateRevision;
            private DispatcherOperation _dateRestore;

            internal State(FrameworkElement owner) => _owner = owner;

            /// <summary>
            /// Loaded will not fire again for an element that is already loaded, so Attach runs
            /// directly in that case.
            /// </summary>
            internal void Start()
            {
                _owner.Loaded += OnLoaded;
                _owner.Unloaded += OnUnloaded;
                if (_owner.IsLoaded) Attach();
            }

            private void OnLoaded(object sender, RoutedEventArgs args) => Attach();

            private void OnUnloaded(object sender, RoutedEventArgs args) => Detach();

            private void Attach()
            {
                // The _attached guard makes repeated Loaded events harmless.
                if (_attached) return;
                _attached = true;
                _hasError.AddValueChanged(_owner, OnValidationChanged);
                _errors.AddValueChanged(_owner, OnValidationChanged);
                _owner.IsKeyboardFocusWithinChanged += OnStateChanged;
                _owner.IsVisibleChanged += OnStateChanged;
                _owner.MouseEnter += OnMouseChanged;
                _owner.MouseLeave += OnMouseChanged;
                if (_owner is DatePicker picker)
                {
                    picker.DateValidationError += OnDateValidationError;
                    picker.SelectedDateChanged += OnSelectedDateChanged;
                    // handledEventsToo is true, so TextChanged is still seen after the inner text
                    // box marks it handled.
                    picker.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnDateTextChanged), true);
                    // A draft that survived an unload is put back into the newly templated text
                    // box. _restoringDateDraft keeps OnDateTextChanged from treating that write as
                    // a user edit.
                    if (_invalidDateText is not null)
                    {
                        _restoringDateDraft = true;
                        try { DateTextBox?.SetCurrentValue(TextBox.TextProperty, _invalidDateText); }
                        finally
                        {
                            _restoringDateDraft = false;
                            _dateValidationInFlight = false;
                        }
                    }
                }
                // Subscribing before the first Refresh means later additions to the error
                // collection are not missed.
                ObserveErrors();
                Refresh(_owner);
            }

            private void OnValidationChanged(object sender, EventArgs args)
            {
                ObserveErrors();
                Refresh(_owner);
            }

            private void ObserveErrors()
            {
                // The collection is only observed while HasError is true. The ReferenceEquals
                // check stops the handler from being added twice to the same collection.
                INotifyCollectionChanged errors = Validation.GetHasError(_owner) ? Validation.GetErrors(_owner) : null;
                if (ReferenceEquals(errors, _observedErrors)) return;
                if (_observedErrors is not null) _observedErrors.CollectionChanged -= OnErrorsChanged;
                _observedErrors = errors;
                if (_observedErrors is not null) _observedErrors.CollectionChanged += OnErrorsChanged;
            }

            private void OnErrorsChanged(object sender, NotifyCollectionChangedEventArgs args) => Refresh(_owner);

            private void OnStateChanged(object sender, DependencyPropertyChangedEventArgs args) => Update();

            private void OnMouseChanged(object sender, MouseEventArgs args) => Update();

            private static CultureInfo DateCulture(DatePicker picker)
            {
                // With Language left at its default, the current culture is used. Otherwise the
                // specific culture for the Language tag is used, with en-US as the fallback if
                // that lookup throws.
                if (DependencyPropertyHelper.GetValueSource(picker, FrameworkElement.LanguageProperty).BaseValueSource
                    == BaseValueSource.Default)
                    return CultureInfo.CurrentCulture;
                try { return picker.Language.GetSpecificCulture(); }
                catch (InvalidOperationException) { return CultureInfo.GetCultureInfo("en-US"); }
            }

            /// <summary>
            /// Always returns a format on a Gregorian calendar: the culture's own if it is
            /// Gregorian; otherwise the first Gregorian optional calendar, with a Localized one
            /// preferred; if there is none, the invariant format with a new GregorianCalendar.
            /// </summary>
            private static DateTimeFormatInfo DateFormat(DatePicker picker)
            {
                CultureInfo culture = DateCulture(picker);
                if (culture.Calendar is GregorianCalendar) return culture.DateTimeFormat;
                GregorianCalendar calendar = null;
                foreach (System.Globalization.Calendar candidate in culture.OptionalCalendars)
                {
                    if (candidate is not GregorianCalendar gregorian) continue;
                    calendar ??= gregorian;
                    if (gregorian.CalendarType != GregorianCalendarTypes.Localized) continue;
                    calendar = gregorian;
                    break;
                }
                // Cloning gives a writable copy, so assigning Calendar does not touch the
                // culture's own format object.
                DateTimeFormatInfo format = (DateTimeFormatInfo)
                    (calendar is not null ? culture : CultureInfo.InvariantCulture).DateTimeFormat.Clone();
                format.Calendar = calendar ?? new GregorianCalendar();
                return format;
            }

            private static string FormatDate(DatePicker picker)
            {
                // "d" is the short pattern and "D" the long one. No selected date gives an empty
                // string, which is the text that counts as "no draft" for an empty editor.
                return picker.SelectedDate?.ToString(
                           picker.SelectedDateFormat == DatePickerFormat.Short ? "d" : "D",
                           DateFormat(picker))
                       ?? string.Empty;
            }
            /// <summary>
            /// Looked up from the current template on every use; null before the template is
            /// applied or when the owner is not a DatePicker.
            /// </summary>
            private DatePickerTextBox DateTextBox => _owner is DatePicker date
                && date.Template?.FindName("PART_TextBox", date) is DatePickerTextBox textBox
                ? textBox
                : null;
            internal bool HasDateDraft => _invalidDateText is not null
                || HasUncommittedDateText((DatePicker)_owner);
            internal static bool HasUncommittedDateText(DatePicker date)
            {
                // Falls back to the picker's Text when there is no template text box. Example:
                // SelectedDate null and editor "" compare "" with "", so there is no draft.
                string editor = (date.Template?.FindName("PART_TextBox", date) as DatePickerTextBox)?.Text
                    ?? date.Text;
                return !string.Equals(editor, FormatDate(date), StringComparison.Ordinal);
            }
            /// <summary>
            /// Blank text succeeds with a null value, meaning the date is cleared. A failure sets
            /// OwnError through SetError and returns false. On success the time part is dropped.
            /// </summary>
            private bool ParseDate(string text, out DateTime? value)
            {
                DatePicker picker = (DatePicker)_owner;
                value = null;
                if (string.IsNullOrWhiteSpace(text)) return true;
                if (!DateTime.TryParse(text, DateFormat(picker), DateTimeStyles.None, out DateTime parsed))
                {
                    SetError(picker, "请输入有效日期。");
                    return false;
                }
                if (picker.BlackoutDates.Contains(parsed.Date))
                {
                    SetError(picker, "该日期不可选择。");
                    return false;
                }
                value = parsed.Date;
                return true;
            }

            /// <summary>
            /// The picker rejected typed text and will reset its text box. The text is stored, the
            /// error set, and a restore queued at DataBind priority to put the draft back
            /// afterwards.
            /// </summary>
            private void OnDateValidationError(object sender, DatePickerDateValidationErrorEventArgs args)
            {
                DatePicker picker = (DatePicker)_owner;
                _invalidDateText = args.Text;
                _dateValidationInFlight = true;
                // The captured revision lets any later edit, selection, commit or cancel cancel
                // this restore by bumping _dateRevision.
                int revision = ++_dateRevision;
                SetError(picker,
                    args.Exception is FormatException ? "请输入有效日期。" : "该日期不可选择。");
                // Only the newest rejection's restore may run.
                _dateRestore?.Abort();
                _dateRestore = picker.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Action)(() =>
                {
                    if (!_attached || revision != _dateRevision) return;
                    _restoringDateDraft = true;
                    try { DateTextBox?.SetCurrentValue(TextBox.TextProperty, _invalidDateText ?? string.Empty); }
                    finally
                    {
                        _restoringDateDraft = false;
                        _dateValidationInFlight = false;
                    }
                }));
            }

            private void OnDateTextChanged(object sender, TextChangedEventArgs args)
            {
                // Ignores this code's own writes and TextChanged events bubbling from other text
                // boxes.
                if (_restoringDateDraft
                    || args.OriginalSource is not DatePickerTextBox field) return;
                DatePicker picker = (DatePicker)_owner;
                // While a restore is pending, the picker writing the formatted SelectedDate back
                // is not treated as a user edit.
                if (_dateValidationInFlight
                    && string.Equals(field.Text, FormatDate(picker), StringComparison.Ordinal)) return;
                // With no draft, typing is left to the picker's own handling.
                if (_invalidDateText is null) return;
                _dateRestore?.Abort();
                _dateValidationInFlight = false;
                _dateRevision++;
                _invalidDateText = field.Text;
                // A valid edit drops the draft and the error but does not set SelectedDate; an
                // invalid one leaves the SetError message in place.
                if (ParseDate(field.Text, out _))
                {
                    _invalidDateText = null;
                    picker.ClearValue(OwnErrorProperty);
                }
            }

            /// <summary>
            /// A real selection replaces any draft: the pending restore, the draft and OwnError are
            /// all dropped.
            /// </summary>
            private void OnSelectedDateChanged(object sender, SelectionChangedEventArgs args)
            {
                _dateRestore?.Abort();
                _dateRevision++;
                _invalidDateText = null;
                _dateValidationInFlight = false;
                _owner.ClearValue(OwnErrorProperty);
            }

            internal bool CommitDate()
            {
                DatePicker picker = (DatePicker)_owner;
                // While a restore is pending, the text box may still hold the picker's reset text,
                // so the stored draft is what gets parsed.
                string text = _dateValidationInFlight && _invalidDateText is not null
                    ? _invalidDateText
                    : DateTextBox?.Text ?? picker.Text;
                if (!ParseDate(text, out DateTime? value))
                {
                    // On failure the text is kept as the draft, and ParseDate has already set the
                    // error.
                    _invalidDateText = text;
                    return false;
                }

                _dateRestore?.Abort();
                _dateRevision++;
                _dateValidationInFlight = false;
                _invalidDateText = null;
                picker.ClearValue(OwnErrorProperty);
                // SetCurrentValue keeps any binding on SelectedDate. The Equals check avoids a
                // redundant SelectedDateChanged.
                if (!Equals(picker.SelectedDate, value))
                    picker.SetCurrentValue(DatePicker.SelectedDateProperty, value);
                BindingExpression selectedDate = _owner.GetBindingExpression(DatePicker.SelectedDateProperty);
                // Pushes the value only when the binding has not already sent it. Any validation
                // error raised by the push makes the result false.
                if (selectedDate?.IsDirty == true) selectedDate.UpdateSource();
                Refresh(picker);
                return !GetHasError(picker);
            }

            /// <summary>
            /// Reverts to the bound value: UpdateTarget reloads SelectedDate, the text is rewritten
            /// to its formatted form under _restoringDateDraft, and Clear drops both the error and
            /// the notice.
            /// </summary>
            internal void CancelDate()
            {
                DatePicker picker = (DatePicker)_owner;
                _dateRestore?.Abort();
                _dateRevision++;
                _dateValidationInFlight = false;
                _invalidDateText = null;
                _owner.GetBindingExpression(DatePicker.SelectedDateProperty)?.UpdateTarget();
                _restoringDateDraft = true;
                try { if (DateTextBox is DatePickerTextBox text) text.SetCurrentValue(TextBox.TextProperty, FormatDate(picker)); else picker.SetCurrentValue(DatePicker.TextProperty, FormatDate(picker)); }
                finally { _restoringDateDraft = false; }
                Clear(picker);
            }

            internal void Update()
            {
                // The accent follows HasError even while the popup is hidden.
                if (_attached) UpdateAccent();
                string message = (string)_owner.GetValue(MessageProperty);
                // Example: an error message while the element is neither focused nor hovered
                // closes the popup but leaves the accent on the error brush.
                bool visible = _attached && _owner.IsVisible && message.Length > 0
                    && (_owner.IsKeyboardFocusWithin || _owner.IsMouseOver);
                if (!visible)
                {
                    if (_popup is not null) _popup.IsOpen = false;
                    return;
                }
                EnsurePopup();
                _text.Text = message;
                // The popup border uses the error brush only for errors; notices get the normal
                // control border.
                _border.SetResourceReference(Border.BorderBrushProperty, (bool)_owner.GetValue(HasErrorProperty)
                    ? "Alrato.UI.ErrorForeground" : "Alrato.UI.ControlBorderBrush");
                _popup.IsOpen = true;
            }

            /// <summary>
            /// Recolours the "AccentBorder" part of the control template and, for a DatePicker, the
            /// one inside its text box template.
            /// </summary>
            private void UpdateAccent()
            {
                if (_owner is not Control control) return;
                Border control_next = control.Template?.FindName("AccentBorder", control) as Border;
                UpdateAccent(ref _accent, ref _accentOverridden, control_next);
                var textBox = DateTextBox;
                Border textbox_next = textBox?.Template?.FindName("AccentBorder", textBox) as Border;
                UpdateAccent(ref _dateTextAccent, ref _dateTextAccentOverridden, textbox_next);
            }
            private void UpdateAccent(
                ref Border current, ref bool overridden, Border next)
            {
                // When the template has produced a different border, the old one is restored
                // before the new one is tracked.
                if (!ReferenceEquals(next, current))
                {
                    RestoreAccent(ref current, ref overridden);
                    current = next;
                }
                if (current is null) return;
                if ((bool)_owner.GetValue(HasErrorProperty))
                {
                    // Sets the brush only if this code already owns it or the border has no local
                    // brush, so a locally set brush is never replaced.
                    if (overridden || current.ReadLocalValue(Border.BorderBrushProperty) == DependencyProperty.UnsetValue)
                    {
                        current.SetResourceReference(Border.BorderBrushProperty, "Alrato.UI.ErrorForeground");
                        overridden = true;
                    }
                }
                else RestoreAccent(ref current, ref overridden);
            }
            private void RestoreAccent()
            {
                RestoreAccent(ref _accent, ref _accentOverridden);
                RestoreAccent(ref _dateTextAccent, ref _dateTextAccentOverridden);
            }
            private static void RestoreAccent(ref Border accent, ref bool overridden)
            {
                // Clears only a brush this code set; the flag is reset in every case.
                if (accent is not null && overridden) accent.ClearValue(Border.BorderBrushProperty);
                overridden = false;
            }
            /// <summary>
            /// Builds the popup lazily on the first message shown.
            /// </summary>
            private void EnsurePopup()
            {
                if (_popup is not null) return;
                _text = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = MessageMaxWidth };
                _text.SetResourceReference(TextBlock.ForegroundProperty, "Alrato.UI.TextDark");
                _text.SetResourceReference(TextBlock.FontFamilyProperty, "Alrato.UI.FontFamily");
                _border = new Border
                {
                    Child = _text,
                    Padding = MessagePadding,
                    BorderThickness = MessageBorderThickness
                };
                _border.SetResourceReference(Border.BackgroundProperty, "Alrato.UI.CardBg");
                _popup = new Popup
                {
                    PlacementTarget = _owner,
                    Placement = PlacementMode.Bottom,
                    StaysOpen = true,
                    AllowsTransparency = true,
                    IsHitTestVisible = false,
                    Child = _border
                };
                // The popup is not in the owner's tree, so the owner's ancestor resources are
                // copied in by walking logical parents, with visual parents as the fallback. Stack
                // order adds the root-most dictionary first. Later merged dictionaries win
                // lookups, so the nearest scope takes precedence.
                var scopes = new Stack<ResourceDictionary>();
                for (DependencyObject parent = _owner; parent is not null;
                     parent = LogicalTreeHelper.GetParent(parent)
                     ?? (parent is Visual ? VisualTreeHelper.GetParent(parent) : null))
                    if (parent is FrameworkElement scope) scopes.Push(scope.Resources);
                foreach (ResourceDictionary scope in scopes)
                    _border.Resources.MergedDictionaries.Add(scope);
                // DataContext is copied once, when the popup is created.
                _popup.DataContext = _owner.DataContext;
            }

            /// <summary>
            /// Undoes Attach, cancels any pending restore, restores the accent brushes and drops
            /// the popup. _invalidDateText is kept so a later Attach can put the draft back.
            /// </summary>
            private void Detach()
            {
                if (!_attached) return;
                _attached = false;
                _hasError.RemoveValueChanged(_owner, OnValidationChanged);
                _errors.RemoveValueChanged(_owner, OnValidationChanged);
                _owner.IsKeyboardFocusWithinChanged -= OnStateChanged;
                _owner.IsVisibleChanged -= OnStateChanged;
                _owner.MouseEnter -= OnMouseChanged;
                _owner.MouseLeave -= OnMouseChanged;
                if (_owner is DatePicker picker)
                {
                    picker.DateValidationError -= OnDateValidationError;
                    picker.SelectedDateChanged -= OnSelectedDateChanged;
                    picker.RemoveHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnDateTextChanged));
                }
                _dateRestore?.Abort();
                _dateRestore = null;
                if (_observedErrors is not null) _observedErrors.CollectionChanged -= OnErrorsChanged;
                _observedErrors = null;
                RestoreAccent();
                _accent = null;
                _dateTextAccent = null;
                if (_popup is not null)
                {
                    _popup.IsOpen = false;
                    _popup.Child = null;
                    _popup.PlacementTarget = null;
                }
                _popup = null;
                _border = null;
                _text = null;
            }

            /// <summary>
            /// Also unhooks Loaded and Unloaded, so a disposed State can never attach again.
            /// </summary>
            public void Dispose()
            {
                Detach();
                _owner.Loaded -= OnLoaded;
                _owner.Unloaded -= OnUnloaded;
            }
        }
    }
}
