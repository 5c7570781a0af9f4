/*
 * Edits multi-line text in a popup, keeping a mutable DraftText apart from the committed Text,
 * whose binding pushes to its source only on an explicit UpdateSource. External Text changes flow
 * into the draft only while the draft holds no unsaved edits, and every draft change re-renders a
 * one-line summary with break markers and a line count. CommitInput validates the draft, writes
 * Text, pushes the binding and closes the popup; a failure keeps the draft and reports through
 * InputFeedback and CommitFailureVersion. Keys on the popup map Escape to restoring the draft and
 * error captured when the popup opened, and Ctrl+Enter to commit. Keys are ignored during IME
 * composition, and repeats and releases of a consumed key are swallowed. The _committing and
 * _synchronizing flags stop the property callbacks from reacting to the control's own writes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Toolkit;

/// <summary>
/// Inline multi-line text field with an explicit draft and commit boundary.
/// </summary>
[TemplatePart(Name = MultiLineTextEditor.TextPart, Type = typeof(TextBox))]
[TemplatePart(Name = MultiLineTextEditor.PopupPart, Type = typeof(Popup))]
[TemplatePart(Name = MultiLineTextEditor.SummaryPart, Type = typeof(TextBlock))]
public class MultiLineTextEditor : Control, IInputCommitParticipant
{
	/// <summary>
	/// Replaces each line break, and each CRLF pair as a whole, in both PreviewText and the summary
	/// inlines.
	/// </summary>
	private const string LineBreakMarker = " \u21b5 ";

    /// <summary>Mutable draft editor template part name.</summary>
    public const string TextPart = "PART_TextBox";
    /// <summary>Read-only preview summary template part name.</summary>
    public const string SummaryPart = "PART_Summary";
    /// <summary>Editor popup template part name.</summary>
    public const string PopupPart = "PART_Popup";
    /// <summary>Popup content root template part name for parent key scope.</summary>
    public const string PopupRootPart = "PART_PopupRoot";
    /// <summary>Open command template part name.</summary>
    public const string OpenPart = "PART_Open";
    /// <summary>Inline confirm command template part name.</summary>
    public const string ConfirmPart = "PART_Confirm";
    /// <summary>Inline cancel command template part name.</summary>
    public const string CancelPart = "PART_Cancel";


    private TextBox? _textBox;
    private TextBlock? _summary;
    private Popup? _popup;
    private FrameworkElement? _popupRoot;
    private ButtonBase? _openButton;
    private Button? _confirm;
    private Button? _cancel;
    /// <summary>
    /// True only inside CommitInput's write phase; OnTextChanged ignores Text changes then, and a
    /// nested CommitInput returns false.
    /// </summary>
    private bool _committing;
    /// <summary>
    /// Set by SetDraft so that OnDraftChanged refreshes the preview without clearing feedback for
    /// draft writes made by the control itself.
    /// </summary>
    private bool _synchronizing;
    /// <summary>
    /// True from IME composition start until completion, closing of the popup, or an Escape
    /// release; the popup key handlers stand aside meanwhile.
    /// </summary>
    private bool _composing;
    /// <summary>
    /// The key whose KeyDown this control handled; its auto-repeats and its KeyUp are then
    /// swallowed so they reach nothing else.
    /// </summary>
    private Key _consumedKey = Key.None;
    /// <summary>
    /// Draft and error message captured when the popup opens; CancelPopup restores both, so Escape
    /// discards only the edits made in this session.
    /// </summary>
    private string _openingDraft = string.Empty;
    private string _openingError = string.Empty;

    /// <summary>
    /// Read-only keys; only this class can set PreviewText and LineCount, which happens in
    /// UpdatePreview.
    /// </summary>
    private static readonly DependencyPropertyKey PreviewTextPropertyKey = DependencyProperty.RegisterReadOnly(nameof(PreviewText), typeof(string), typeof(MultiLineTextEditor), new PropertyMetadata(string.Empty));
    private static readonly DependencyPropertyKey LineCountPropertyKey = DependencyProperty.RegisterReadOnly(nameof(LineCount), typeof(int), typeof(MultiLineTextEditor), new PropertyMetadata(1));
    /// <summary>Read-only preview summary with normalized break markers.</summary>
    public static readonly DependencyProperty PreviewTextProperty = PreviewTextPropertyKey.DependencyProperty;
    /// <summary>Read-only normalized paragraph count for the UTF-16 draft.</summary>
    public static readonly DependencyProperty LineCountProperty = LineCountPropertyKey.DependencyProperty;
    /// <summary>
    ///     Committed multi-line text value; validation is attached by the host binding.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(MultiLineTextEditor), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.Explicit });
    /// <summary>Mutable draft; keystrokes never publish the committed value.</summary>
    public static readonly DependencyProperty DraftTextProperty = DependencyProperty.Register(nameof(DraftText), typeof(string), typeof(MultiLineTextEditor), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDraftChanged));
    /// <summary>Editor popup visibility.</summary>
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(MultiLineTextEditor), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));
    /// <summary>Whether the draft can be read and confirmed without editing the value.</summary>
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(MultiLineTextEditor), new PropertyMetadata(false));
    /// <summary>Finite positive editor popup width in device-independent pixels.</summary>
    public static readonly DependencyProperty PopupWidthProperty = DependencyProperty.Register(nameof(PopupWidth), typeof(double), typeof(MultiLineTextEditor), new PropertyMetadata(360d), value => (double)value > 0 && !double.IsInfinity((double)value) && !double.IsNaN((double)value));
    /// <summary>Finite positive multi-line editor height in device-independent pixels.</summary>
    public static readonly DependencyProperty PopupHeightProperty = DependencyProperty.Register(nameof(PopupHeight), typeof(double), typeof(MultiLineTextEditor), new PropertyMetadata(180d), value => (double)value > 0 && !double.IsInfinity((double)value) && !double.IsNaN((double)value));

    static MultiLineTextEditor()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiLineTextEditor), new FrameworkPropertyMetadata(typeof(MultiLineTextEditor)));

    /// <summary>Initializes a multi-line popup editor.</summary>
    public MultiLineTextEditor() => Unloaded += OnUnloaded;

    /// <summary>Committed text value.</summary>
    public string Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    /// <summary>Exact mutable draft, including unheld approved IME fragments.</summary>
    public string DraftText { get => (string)(GetValue(DraftTextProperty) ?? string.Empty); set => SetValue(DraftTextProperty, value); }
    /// <summary>Read-only preview summary with normalized line markers.</summary>
    public string PreviewText => (string)GetValue(PreviewTextProperty);
    /// <summary>Normalized paragraph count for the current draft.</summary>
    public int LineCount => (int)GetValue(LineCountProperty);
    /// <summary>Whether the popup editor is open.</summary>
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    /// <summary>Whether the draft is read-only inside the popup.</summary>
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    /// <summary>
    ///     Gets or sets the finite device-independent editor popup width.
    /// </summary>
    public double PopupWidth { get => (double)GetValue(PopupWidthProperty); set => SetValue(PopupWidthProperty, value); }
    /// <summary>
    ///     Gets or sets the finite device-independent multi-line editor height.
    /// </summary>
    public double PopupHeight { get => (double)GetValue(PopupHeightProperty); set => SetValue(PopupHeightProperty, value); }
    /// <summary>Optional exact-draft validation callback; null validates the empty value.</summary>
    public Func<string?, string?>? Validator { get; set; }
    /// <summary>Whether exact draft state differs from the committed value.</summary>
    public bool HasUncommittedText => !string.Equals(DraftText, Text ?? string.Empty, StringComparison.Ordinal);
    /// <summary>Monotonic generation for attempted commits that retained the draft.</summary>
    public long CommitFailureVersion { get; private set; }

    /// <inheritdoc />
    public override void OnApplyTemplate()
	{
        // Unhooks the handlers from the previous template's parts first, so a re-templated control
        // does not keep events wired to discarded elements.
        DetachParts();
        base.OnApplyTemplate();
        // The summary is fetched before UpdatePreview so the current draft renders into the new
        // TextBlock at once.
        _summary = GetTemplateChild(SummaryPart) as TextBlock;
        UpdatePreview(DraftText);
        _textBox = GetTemplateChild(TextPart) as TextBox; _popup = GetTemplateChild(PopupPart) as Popup; _popupRoot = GetTemplateChild(PopupRootPart) as FrameworkElement;
        _openButton = GetTemplateChild(OpenPart) as ButtonBase; _confirm = GetTemplateChild(ConfirmPart) as Button; _cancel = GetTemplateChild(CancelPart) as Button;
        if (_popup != null) _popup.Opened += OnPopupOpened;
        // Tunneling Preview events on the popup root see Escape and Ctrl+Enter before the inner
        // TextBox handles them.
        if (_popupRoot != null) { _popupRoot.PreviewKeyDown += OnPopupKeyDown; _popupRoot.PreviewKeyUp += OnPopupKeyUp; }
        if (_confirm != null) _confirm.Click += OnConfirm; if (_cancel != null) _cancel.Click += OnCancel;
        if (_textBox != null)
        {
            // Composition start and completion bracket IME input so the key handlers can ignore
            // keys the IME is consuming.
            TextCompositionManager.AddPreviewTextInputStartHandler(_textBox, OnCompositionStart);
            TextCompositionManager.AddPreviewTextInputHandler(_textBox, OnCompositionComplete);
        }
    }

    private void DetachParts()
    {
        if (_popup != null) _popup.Opened -= OnPopupOpened;
        if (_popupRoot != null) { _popupRoot.PreviewKeyDown -= OnPopupKeyDown; _popupRoot.PreviewKeyUp -= OnPopupKeyUp; }
        if (_confirm != null) _confirm.Click -= OnConfirm; if (_cancel != null) _cancel.Click -= OnCancel;
        if (_textBox != null)
        {
            TextCompositionManager.RemovePreviewTextInputStartHandler(_textBox, OnCompositionStart);
            TextCompositionManager.RemovePreviewTextInputHandler(_textBox, OnCompositionComplete);
        }
        // Clears the state along with the references, so a stale composition or consumed key
        // cannot block keys under the next template.
        _textBox = null; _summary = null; _popup = null; _popupRoot = null; _openButton = null; _confirm = null; _cancel = null;
        _composing = false; _consumedKey = Key.None;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
        var editor = (MultiLineTextEditor)d;
        // This Text write came from the draft itself, so the draft and feedback are left alone.
        if (editor._committing)
        {
            return;
        }
        // If the draft differs from the old committed value, the user has unsaved edits and an
        // external Text change does not overwrite them; for example Text "a" with draft "ab" keeps
        // "ab" when Text becomes "c".
        if (!string.Equals(editor.DraftText, (string?)e.OldValue ?? string.Empty, StringComparison.Ordinal))
        {
            return;
        }
        // The draft was unedited, so it follows the new value, with null becoming the empty
        // string, and any stale error is cleared.
        editor.SetDraft((string?)e.NewValue ?? string.Empty);
        InputFeedback.Clear(editor);
        // Rebases the open-time snapshot so that Escape restores the new external value rather
        // than the value from before the change.
        if (editor.IsOpen)
        {
            editor._openingDraft = editor.DraftText;
            editor._openingError = string.Empty;
        }
    }
    /// <summary>
    /// Every draft change refreshes the preview, but only writes made outside SetDraft clear the
    /// feedback.
    /// </summary>
    private static void OnDraftChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { var ed = (MultiLineTextEditor)d; ed.UpdatePreview((string?)e.NewValue ?? string.Empty); if (!ed._synchronizing) InputFeedback.Clear(ed); }

    /// <summary>
    /// Builds the plain PreviewText and the summary inlines in one pass; LineCount is the number of
    /// breaks plus one. For example "a\r\nb\nc" gives segments a, b, c with two markers and
    /// LineCount 3, and an empty draft gives an empty preview with LineCount 1.
    /// </summary>
    private void UpdatePreview(string draft)
    {
        var preview = new System.Text.StringBuilder(draft.Length);
        var lineCount = 1;
        var segmentStart = 0;
        _summary?.Inlines.Clear();
        for (var index = 0; index < draft.Length; index++)
        {
            var current = draft[index];
            // A lone CR, a lone LF and a CRLF pair each count as one break.
            if (current is '\n' or '\r')
            {
                if (_summary != null)
                {
                    _summary.Inlines.Add(new Run(draft.Substring(segmentStart, index - segmentStart)));
                    var marker = new Run(LineBreakMarker);
                    // A resource reference rather than a fixed brush, so the muted marker colour
                    // follows theme resource changes.
                    marker.SetResourceReference(TextElement.ForegroundProperty, "Alrato.UI.TextMuted");
                    _summary.Inlines.Add(marker);
                }
                // Skips the LF of a CRLF pair so the pair yields one marker and one line.
                if (current == '\r' && index + 1 < draft.Length && draft[index + 1] == '\n')
                {
                    index++;
                }
                preview.Append(LineBreakMarker);
                lineCount++;
                segmentStart = index + 1;
            }
            else
            {
                preview.Append(current);
            }
        }
        // The trailing segment is always added, even when empty, such as after a final break.
        _summary?.Inlines.Add(new Run(draft.Substring(segmentStart)));
        SetValue(PreviewTextPropertyKey, preview.ToString());
        SetValue(LineCountPropertyKey, lineCount);
    }
    /// <summary>
    /// Closing drops any composition state; opening snapshots the draft and the current feedback
    /// message for CancelPopup.
    /// </summary>
    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{ var ed = (MultiLineTextEditor)d; if (!(bool)e.NewValue) ed._composing = false; else { ed._openingDraft = ed.DraftText; ed._openingError = InputFeedback.GetHasError(ed) ? InputFeedback.GetMessage(ed) : string.Empty; } }

    /// <summary>
    /// SetCurrentValue keeps any binding on DraftText, and try/finally ensures the flag is reset
    /// even if a callback throws.
    /// </summary>
    private void SetDraft(string value) { _synchronizing = true; try { SetCurrentValue(DraftTextProperty, value); } finally { _synchronizing = false; } }
    /// <summary>Validates and creates one exact committed text snapshot.</summary>
    public bool CommitInput()
    {
        // Re-entry during a commit, for example from a callback, reports failure without touching
        // state.
        if (_committing)
        {
            return false;
        }
        // A disabled editor has nothing to commit and reports success.
        if (!IsEnabled)
        {
            return true;
        }
        if (IsReadOnly)
        {
            // A read-only editor succeeds only when the draft equals Text and no error is shown;
            // success here leaves the popup open.
            return (!HasUncommittedText && !InputFeedback.GetHasError(this) && !Validation.GetHasError(this)) || Reject("只读文本尚未提交。");
        }
        var draft = DraftText;
        // An empty draft keeps a null Text null, so confirming an untouched field does not turn
        // null into "". Text null with draft "" gives null, while Text "x" with draft "" gives "".
        var committed = draft.Length == 0 && Text == null ? null : draft;
        try
        {
            // The validator sees the exact candidate, null included; any non-empty message
            // rejects, and an exception rejects with its base exception's message.
            var validationError = Validator?.Invoke(committed);
            if (!string.IsNullOrEmpty(validationError))
            {
                return Reject(validationError);
            }
        }
        catch (Exception ex)
        {
            return Reject("文本校验失败：" + ex.GetBaseException().Message);
        }
        // Nothing changed and no error is shown, so the commit only closes the popup.
        if (!HasUncommittedText && !InputFeedback.GetHasError(this) && !Validation.GetHasError(this))
        {
            SetCurrentValue(IsOpenProperty, false);
            return true;
        }

        // Set before writing Text so that OnTextChanged skips the draft sync this write would
        // otherwise trigger.
        _committing = true;
        try
        {
            if (!string.Equals(Text, committed, StringComparison.Ordinal))
            {
                SetCurrentValue(TextProperty, committed);
            }
            // Text defaults to an Explicit update trigger, so without this call the value never
            // reaches the binding source.
            var expression = BindingOperations.GetBindingExpression(this, TextProperty);
            if (expression?.IsDirty == true) expression.UpdateSource();
            // The source rejected the value: the first validation message is captured,
            // UpdateTarget reloads Text from the source, and the draft is restored to the user's
            // text, since OnTextChanged was suppressed. The popup stays open.
            if (expression != null && expression.HasError)
            {
                string? message = Validation.GetErrors(this).FirstOrDefault()?.ErrorContent?.ToString();
                expression.UpdateTarget();
                SetDraft(draft);
                return Reject("文本未被接受。" + message);
            }
            // Realigns the draft with the accepted Text, null becoming "", so HasUncommittedText
            // is false afterwards.
            SetDraft(Text ?? string.Empty);
            InputFeedback.Clear(this);
            SetCurrentValue(IsOpenProperty, false);
            return true;
        }
        finally { _committing = false; }
    }
    /// <summary>Removes exact draft text and attribution, restores committed value, and closes the popup.</summary>
    public void CancelInput()
    {
        // Unlike CancelPopup, this discards every uncommitted edit: it re-reads Text from the
        // binding source and resets the draft to it rather than to the open-time snapshot.
        BindingOperations.GetBindingExpression(this, TextProperty)?.UpdateTarget(); SetDraft(Text ?? string.Empty); InputFeedback.Clear(this); SetCurrentValue(IsOpenProperty, false);
    }
    /// <summary>
    /// The version bump lets observers detect every failed attempt, even when the message repeats.
    /// </summary>
    private bool Reject(string message) { CommitFailureVersion++; InputFeedback.SetError(this, message); return false; }
    /// <summary>
    /// Restores exactly the open-time draft and error, then returns focus to the open button so
    /// keyboard focus does not stay in the closed popup.
    /// </summary>
    private void CancelPopup() { SetDraft(_openingDraft); if (_openingError.Length > 0) InputFeedback.SetError(this, _openingError); else InputFeedback.Clear(this); SetCurrentValue(IsOpenProperty, false); _openButton?.Focus(); }
    /// <summary>
    /// Focus is deferred to Input priority after the popup has opened, and IsOpen is rechecked
    /// because the popup may have closed meanwhile.
    /// </summary>
    private void OnPopupOpened(object? sender, EventArgs e) => Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { if (IsOpen) _textBox?.Focus(); }));
    private void OnUnloaded(object sender, RoutedEventArgs e) => SetCurrentValue(IsOpenProperty, false);
    /// <summary>
    /// Focus moves to the open button only on success; a rejected commit leaves focus in the popup.
    /// </summary>
    private void OnConfirm(object sender, RoutedEventArgs e) { if (CommitInput()) _openButton?.Focus(); }
    private void OnCancel(object sender, RoutedEventArgs e) => CancelPopup();
    private void OnCompositionStart(object sender, TextCompositionEventArgs e) => _composing = true;
    private void OnCompositionComplete(object sender, TextCompositionEventArgs e) => _composing = false;
    private void OnPopupKeyDown(object sender, KeyEventArgs e)
    {
        // Keys during composition, or keys the IME processed, belong to the IME, so Escape there
        // cancels nothing.
        if (_composing || e.Key == Key.ImeProcessed) return;
        // A held Escape or Ctrl+Enter acts once; its repeats are swallowed.
        if (e.IsRepeat && e.Key == _consumedKey) { e.Handled = true; return; }
        if (e.Key == Key.Escape) { _consumedKey = e.Key; e.Handled = true; CancelPopup(); return; }
        // Requires Control alone, so Ctrl+Shift+Enter is not a commit. In read-only mode the key
        // is still consumed but nothing commits.
        if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control) { _consumedKey = e.Key; e.Handled = true; if (!IsReadOnly && CommitInput()) _openButton?.Focus(); }
    }
    private void OnPopupKeyUp(object sender, KeyEventArgs e)
    {
        // An Escape release while composing clears _composing, so the next Escape press reaches
        // the cancel path; that release is not marked handled.
        if (_composing && (e.Key == Key.Escape || (e.Key == Key.ImeProcessed && e.ImeProcessedKey == Key.Escape))) { _composing = false; return; }
        // Swallows the release of the key whose press was handled, then forgets it so later keys
        // pass normally.
        if (e.Key == _consumedKey) { e.Handled = true; _consumedKey = Key.None; }
    }
}
