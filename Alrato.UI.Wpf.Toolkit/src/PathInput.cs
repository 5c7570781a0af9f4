/*
 * A templated path-entry control keeps two values apart: DraftText, the text being edited, and
 * SelectedPath, the committed value whose binding writes to its source only when pushed
 * explicitly. Enter, the browse button and the clear button all end in CommitInput. It applies
 * AllowEmpty and the Validator, writes SelectedPath, forces the binding source update, and rolls
 * the target back if binding validation fails. Escape calls CancelInput to restore the source
 * value. Private flags coordinate re-entry: _committing mutes external-change syncing,
 * _synchronizing keeps the control's own draft writes from clearing feedback, _picking blocks
 * commits while a picker runs, and _composing leaves keys to the IME.
 */
using Alrato.UI.Wpf.Editing;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Alrato.UI.Wpf.Toolkit
{
    /// <summary>
    /// 带校验的路径输入控件（标准 WPF <see cref="Control"/> + 可换模板）。
    /// 绑定 <see cref="SelectedPath"/>（语义值，UpdateSourceTrigger=Explicit）；
    /// 回车 / 浏览选中时校验提交，未通过业务规则时保持源值不变并报错。
    /// </summary>
    [TemplatePart(Name = TextPart, Type = typeof(TextBox))]
    [TemplatePart(Name = BrowsePart, Type = typeof(Button))]
    [TemplatePart(Name = ClearPart, Type = typeof(Button))]
    public class PathInput : Control, IInputCommitParticipant
    {
        /// <summary>
        /// Each part is fetched with an as-cast in OnApplyTemplate, so a template may omit any of
        /// them; the matching handlers are then simply not attached.
        /// </summary>
        public const string TextPart = "PART_TextBox";
        public const string BrowsePart = "PART_Browse";
        public const string ClearPart = "PART_Clear";

        private TextBox _textBox;
        private Button _browse, _clear;
        /// <summary>
        /// _committing, _synchronizing and _picking are set only around guarded calls with
        /// try/finally, so they reset even when the call throws; _composing follows IME events
        /// instead.
        /// </summary>
        private bool _committing, _synchronizing, _composing, _picking;
        /// <summary>
        /// Holds the Enter or Escape key whose KeyDown was handled, so its auto-repeats and its
        /// KeyUp are swallowed too; Key.None means nothing is pending.
        /// </summary>
        private Key _consumedKey = Key.None;

        // ---------------- 依赖属性 ----------------

        /// <summary>语义路径源值。UpdateSourceTrigger 默认 Explicit，
        /// 输入过程不写回绑定源，由 <see cref="CommitInput"/> 在校验通过后显式提交。</summary>
        public static readonly DependencyProperty SelectedPathProperty =
            DependencyProperty.Register(nameof(SelectedPath), typeof(string), typeof(PathInput),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedPathChanged)
                { DefaultUpdateSourceTrigger = UpdateSourceTrigger.Explicit });

        /// <summary>文本框当前显示的草稿文本。</summary>
        public static readonly DependencyProperty DraftTextProperty =
            DependencyProperty.Register(nameof(DraftText), typeof(string), typeof(PathInput),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnDraftChanged));

        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PathPickerKind), typeof(PathInput),
                new PropertyMetadata(PathPickerKind.OpenFile));

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(PathInput),
                new PropertyMetadata(false));

        /// <summary>
        /// When false, CommitInput rejects an empty draft before the Validator is even called.
        /// </summary>
        public static readonly DependencyProperty AllowEmptyProperty =
            DependencyProperty.Register(nameof(AllowEmpty), typeof(bool), typeof(PathInput),
                new PropertyMetadata(true));

        public static readonly DependencyProperty DialogTitleProperty =
            DependencyProperty.Register(nameof(DialogTitle), typeof(string), typeof(PathInput),
                new PropertyMetadata(null));

        public static readonly DependencyProperty FileFilterProperty =
            DependencyProperty.Register(nameof(FileFilter), typeof(string), typeof(PathInput),
                new PropertyMetadata(null));

        public static readonly DependencyProperty DefaultExtensionProperty =
            DependencyProperty.Register(nameof(DefaultExtension), typeof(string), typeof(PathInput),
                new PropertyMetadata(null));

        /// <summary>覆盖请求中的存在性策略；为 null 时按 Kind 推导（保存 → 不要求存在）。</summary>
        public static readonly DependencyProperty PickerMustExistProperty =
            DependencyProperty.Register(nameof(PickerMustExist), typeof(bool?), typeof(PathInput),
                new PropertyMetadata(null));

        /// <summary>
        /// When null, Browse falls back to WindowsPathPicker.Instance.
        /// </summary>
        public static readonly DependencyProperty PickerProperty =
            DependencyProperty.Register(nameof(Picker), typeof(IPathPicker), typeof(PathInput),
                new PropertyMetadata(null));

        /// <summary>
        /// In Browse, OwnerWindow takes precedence over OwnerHandle.
        /// </summary>
        public static readonly DependencyProperty OwnerWindowProperty =
            DependencyProperty.Register(nameof(OwnerWindow), typeof(Window), typeof(PathInput),
                new PropertyMetadata(null));

        public static readonly DependencyProperty OwnerHandleProperty =
            DependencyProperty.Register(nameof(OwnerHandle), typeof(IntPtr), typeof(PathInput),
                new PropertyMetadata(IntPtr.Zero));

        // ---------------- CLR 包装 ----------------

        public string SelectedPath { get => (string)GetValue(SelectedPathProperty); set => SetValue(SelectedPathProperty, value); }
        /// <summary>
        /// A null value reads as empty, so comparisons against SelectedPath ?? string.Empty treat
        /// null and empty alike.
        /// </summary>
        public string DraftText { get => (string)GetValue(DraftTextProperty) ?? string.Empty; set => SetValue(DraftTextProperty, value); }
        public PathPickerKind Kind { get => (PathPickerKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
        public bool AllowEmpty { get => (bool)GetValue(AllowEmptyProperty); set => SetValue(AllowEmptyProperty, value); }
        public string DialogTitle { get => (string)GetValue(DialogTitleProperty); set => SetValue(DialogTitleProperty, value); }
        public string FileFilter { get => (string)GetValue(FileFilterProperty); set => SetValue(FileFilterProperty, value); }
        public string DefaultExtension { get => (string)GetValue(DefaultExtensionProperty); set => SetValue(DefaultExtensionProperty, value); }
        public bool? PickerMustExist { get => (bool?)GetValue(PickerMustExistProperty); set => SetValue(PickerMustExistProperty, value); }
        public IPathPicker Picker { get => (IPathPicker)GetValue(PickerProperty); set => SetValue(PickerProperty, value); }
        public Window OwnerWindow { get => (Window)GetValue(OwnerWindowProperty); set => SetValue(OwnerWindowProperty, value); }
        public IntPtr OwnerHandle { get => (IntPtr)GetValue(OwnerHandleProperty); set => SetValue(OwnerHandleProperty, value); }

        /// <summary>业务规则委托；null 路径表示有效（即将清空）。应无副作用，不抛异常。</summary>
        public Func<string, string> Validator { get; set; }

        /// <summary>当前文本框文本与已提交路径源值不一致（仅比较语义值，不读绑定表达式状态）。</summary>
        public bool HasUncommittedText
        {
            // Example: a null SelectedPath with an empty draft counts as committed, while draft
            // C:\a against SelectedPath C:\A counts as uncommitted, because the comparison is
            // ordinal and case-sensitive.
            get { return !string.Equals(DraftText, SelectedPath ?? string.Empty, StringComparison.Ordinal); }
        }

        /// <summary>每次提交失败递增。</summary>
        public long CommitFailureVersion { get; private set; }

        static PathInput()
        {
            // Redirects the default style key to PathInput, so the theme style for this exact type
            // supplies the template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PathInput),
                new FrameworkPropertyMetadata(typeof(PathInput)));
        }

        public override void OnApplyTemplate()
        {
            // Handlers are removed from the previous template's parts before the new parts are
            // looked up, so a template swap never leaves two sets of handlers attached.
            DetachParts();
            base.OnApplyTemplate();
            _textBox = GetTemplateChild(TextPart) as TextBox;
            _browse = GetTemplateChild(BrowsePart) as Button;
            _clear = GetTemplateChild(ClearPart) as Button;
            if (_browse != null) { _browse.Click += OnBrowse; }
            if (_clear != null) { _clear.Click += OnClear; }

            // 文本框级 IME 合成检测（通过 TextCompositionManager 的附加事件，
            // 合成开始时转入合成态）。在文本框上观察而非在控件自身。
            if (_textBox != null)
            {
                // PreviewTextInputStart sets _composing when a composition begins and
                // PreviewTextInput clears it when the text arrives; OnPreviewKeyDown leaves keys
                // alone in between.
                TextCompositionManager.AddPreviewTextInputStartHandler(_textBox, OnCompositionStart);
                TextCompositionManager.AddPreviewTextInputHandler(_textBox, OnCompositionComplete);
            }
        }

        // 模板替换：先移除事件处理器，避免旧模板部件产生双触发。
        private void DetachParts()
        {
            if (_browse != null) { _browse.Click -= OnBrowse; }
            if (_clear != null) { _clear.Click -= OnClear; }
            if (_textBox != null)
            {
                TextCompositionManager.RemovePreviewTextInputStartHandler(_textBox, OnCompositionStart);
                TextCompositionManager.RemovePreviewTextInputHandler(_textBox, OnCompositionComplete);
            }
            _textBox = null; _browse = null; _clear = null;
            // Composition and consumed-key state belong to the old text box and would otherwise
            // carry over to the new one.
            _composing = false;
            _consumedKey = Key.None;
        }

        private static void OnSelectedPathChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            var c = (PathInput)sender;
            // During CommitInput the control writes SelectedPath itself and resyncs the draft
            // afterwards, so changes made there are ignored here.
            if (c._committing) { return; }
            // 外部源值更新：仅在文本框为干净时同步显示；脏文本保留并保持错误上下文。
            if (string.Equals(c.DraftText, (string)args.OldValue ?? string.Empty, StringComparison.Ordinal))
            {
                // Example: with draft a, old value a and new value b, the draft becomes b; had the
                // user typed c, the draft stays c and its error is kept.
                c.SetDraft((string)args.NewValue ?? string.Empty);
                InputFeedback.Clear(c);
            }
        }

        private static void OnDraftChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            var c = (PathInput)sender;
            // Only edits that do not come through SetDraft clear feedback, so user typing
            // dismisses a stale error while the control's own resyncs keep it.
            if (!c._synchronizing) { InputFeedback.Clear(c); }
        }

        private void SetDraft(string text)
        {
            _synchronizing = true;
            // SetCurrentValue changes the value without replacing any binding set on DraftText.
            try { this.SetCurrentValue(DraftTextProperty, text); }
            finally { _synchronizing = false; }
        }

        // ---------------- 提交（IInputCommitParticipant） ----------------

        /// <summary>
        /// 校验并提交当前输入。禁用时返回 true 但不修改源值、不清错误。
        /// 业务提交异常仅返回 false 与错误文本，不会崩溃 UI 事件。
        /// </summary>
        public bool CommitInput()
        {
            // A nested call returns false but records no error and does not bump
            // CommitFailureVersion.
            if (_committing) { return false; }
            // While a picker dialog is open the draft may be about to be replaced, so committing
            // it now is refused.
            if (_picking) { return Reject("路径选择尚未结束。"); }
            if (!IsEnabled) { return true; }
            // Reject returns false, so the || expression is true only when nothing is pending;
            // otherwise it records the error and fails.
            if (IsReadOnly)
            {
                // 只读：有未提交文本或错误时拒绝。
                return (!HasUncommittedText
                    && !InputFeedback.GetHasError(this)
                    && !Validation.GetHasError(this))
                    || Reject("只读路径尚未提交。");
            }

            string raw = DraftText;
            // An empty draft becomes null: the Validator receives null, and null is what gets
            // written to SelectedPath.
            string text = raw.Length == 0 ? null : raw;
            if (text == null && !AllowEmpty) { return Reject("请输入或选择路径。"); }

            try
            {
                // The Validator runs even when nothing changed, so re-committing an unchanged path
                // still fails if the rule now rejects it.
                string error = Validator?.Invoke(text);
                if (!string.IsNullOrEmpty(error)) { return Reject(error); }
            }
            catch (Exception ex) { return Reject("路径校验失败：" + ex.GetBaseException().Message); }

            // The rules have passed and no edit or error is outstanding, so there is nothing to
            // write and the binding is left untouched.
            if (!HasUncommittedText && !InputFeedback.GetHasError(this) && !Validation.GetHasError(this))
            { return true; }

            // The flag covers writing SelectedPath and the binding calls, so OnSelectedPathChanged
            // ignores those changes and any nested CommitInput returns false.
            _committing = true;
            try
            {
                if (!string.Equals(SelectedPath, text, StringComparison.Ordinal))
                {
                    this.SetCurrentValue(SelectedPathProperty, text);
                }
                // 强制源更新使绑定验证同步运行。
                var expression = BindingOperations.GetBindingExpression(this, SelectedPathProperty);
                // UpdateSource runs the binding's validation synchronously, so HasError below
                // reflects this commit; it only runs when the target holds an unpushed value.
                if (expression?.IsDirty == true) { expression.UpdateSource(); }
                if (expression != null && expression.HasError)
                {
                    string bindingError = Validation.GetErrors(this).FirstOrDefault()?.ErrorContent?.ToString();
                    // 源值保持不变：刷新绑定目标后恢复用户输入的文本。
                    expression.UpdateTarget();
                    // UpdateTarget has put the unchanged source value back into SelectedPath
                    // without touching the draft, because _committing is set; SetDraft(raw) keeps
                    // the rejected text visible for correction.
                    SetDraft(raw);
                    return Reject("路径未被接受。" + bindingError);
                }
                // 提交后文本与源值同步并清除反馈。
                SetDraft(SelectedPath ?? string.Empty);
                InputFeedback.Clear(this);
                return true;
            }
            finally { _committing = false; }
        }

        /// <summary>取消：绑定刷新回源值，文本框还原，错误清除且不修改源。</summary>
        public void CancelInput()
        {
            // 将绑定目标刷新到当前源值。
            BindingOperations.GetBindingExpression(this, SelectedPathProperty)?.UpdateTarget();
            // UpdateTarget may already resync a clean draft through OnSelectedPathChanged; this
            // call also overwrites a dirty draft, so cancelling always discards the edit.
            SetDraft(SelectedPath ?? string.Empty);
            InputFeedback.Clear(this);
        }

        // ---------------- 浏览 / 清空 ----------------

        /// <summary>通过选择器设置路径，随后按 <see cref="CommitInput"/> 正常提交；
        /// 选择器故障时报错且保持源值不变，不崩溃 UI 事件。</summary>
        public void Browse()
        {
            // A second Browse while a dialog is open is ignored.
            if (IsReadOnly || !IsEnabled || _picking) { return; }
            // This snapshot of path, draft, binding and data item is compared after the dialog
            // closes, to detect changes made while it was showing, such as a new DataContext.
            string requestedPath = SelectedPath;
            string requestedDraft = DraftText;
            var requestedExpression = BindingOperations.GetBindingExpression(this, SelectedPathProperty);
            object requestedDataItem = requestedExpression?.DataItem;
            try
            {
                // 宿主：显式属性优先；否则取所在窗口的句柄
                IntPtr owner = OwnerWindow != null ? new WindowInteropHelper(OwnerWindow).Handle : OwnerHandle;
                // An OwnerWindow that has no handle yet is reported as an error instead of
                // silently falling back to another window.
                if (OwnerWindow != null && owner == IntPtr.Zero)
                {
                    ShowPickerFailure("指定的 WPF 宿主窗口尚未创建句柄。");
                    return;
                }
                // The containing window is used only when neither OwnerWindow nor OwnerHandle was
                // given; if there is none, owner stays zero and the request has no parent window.
                if (owner == IntPtr.Zero && OwnerWindow == null)
                {
                    Window window = Window.GetWindow(this);
                    if (window != null) { owner = new WindowInteropHelper(window).Handle; }
                }
                // RequireExisting: an explicit PickerMustExist wins; otherwise it is true for
                // every Kind except SaveFile.
                var request = new PathPickerRequest
                {
                    Kind = Kind,
                    CurrentPath = DraftText,
                    Title = DialogTitle,
                    Filter = FileFilter,
                    DefaultExtension = DefaultExtension,
                    RequireExisting = PickerMustExist ?? Kind != PathPickerKind.SaveFile,
                    OwnerHandle = owner
                };
                // CommitInput refuses to commit until Pick returns, and the finally block clears
                // the flag even if Pick throws.
                _picking = true;
                PathPickerResult result;
                try { result = (Picker ?? WindowsPathPicker.Instance).Pick(request); }
                finally { _picking = false; }
                if (result == null) { ShowPickerFailure("选择器未返回结果。"); return; }
                // Cancellation is silent and keeps the draft and feedback as they were; other
                // statuses, or an empty path, are shown as failures using the picker's Error when
                // present.
                if (result.Status == PathPickerStatus.Cancelled) { return; }
                if (result.Status != PathPickerStatus.Selected || string.IsNullOrEmpty(result.Path))
                {
                    ShowPickerFailure(result.Error ?? "选择器未返回有效路径。");
                    return;
                }
                var currentExpression = BindingOperations.GetBindingExpression(this, SelectedPathProperty);
                // Any difference means the choice was made against stale state, so it is dropped
                // instead of overwriting newer input or a different item.
                if (!ReferenceEquals(requestedExpression, currentExpression)
                    || !ReferenceEquals(requestedDataItem, currentExpression?.DataItem)
                    || !string.Equals(SelectedPath, requestedPath, StringComparison.Ordinal)
                    || !string.Equals(DraftText, requestedDraft, StringComparison.Ordinal))
                {
                    ShowPickerFailure("路径已被其他操作更改，请重新选择。");
                    return;
                }
                SetDraft(result.Path);
                // The result is not needed here: a rejected pick stays in the draft, and Reject
                // has already shown its error.
                CommitInput();
            }
            catch (Exception ex) { ShowPickerFailure(ex.GetBaseException().Message); }
        }

        /// <summary>清空路径并按提交规则处理（AllowEmpty=false 时报错不清空）。</summary>
        public void ClearPath()
        {
            // With AllowEmpty false the commit rejects, leaving an empty text box while
            // SelectedPath keeps its old value and an error is shown.
            if (IsReadOnly || !IsEnabled) { return; }
            SetDraft(string.Empty);
            CommitInput();
        }

        private bool Reject(string message)
        {
            // Incremented on every rejection, even a repeat of the same message; picker failures
            // shown through ShowPickerFailure do not count.
            CommitFailureVersion++;
            InputFeedback.SetError(this, message);
            return false;
        }

        private void ShowPickerFailure(string message)
        {
            // 已有错误时替换错误文本，否则显示普通通知。
            string text = "无法选择路径：" + message;
            // Replacing an existing error keeps the error state, so a notice never hides a pending
            // validation failure.
            if (InputFeedback.GetHasError(this)) { InputFeedback.SetError(this, text); }
            else { InputFeedback.SetNotice(this, text); }
        }

        // ---------------- 事件处理 ----------------

        private void OnBrowse(object sender, RoutedEventArgs e) => Browse();

        private void OnClear(object sender, RoutedEventArgs e) => ClearPath();

        // 通过文本框级附加事件跟踪 IME 合成状态（PreviewTextInputStart / PreviewTextInput）。
        private void OnCompositionStart(object sender, TextCompositionEventArgs e) { _composing = true; }

        private void OnCompositionComplete(object sender, TextCompositionEventArgs e) { _composing = false; }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Keys pass through untouched during IME composition, for IME-processed keys, when
            // read-only or disabled, and when they come from anything other than the text box,
            // such as the browse button.
            if (_composing || e.Key == Key.ImeProcessed || IsReadOnly || !IsEnabled
                || !IsTextSource(e.OriginalSource as DependencyObject))
            { base.OnPreviewKeyDown(e); return; }
            // Auto-repeats of a key already handled on its first press are swallowed, so holding
            // Enter commits only once.
            if (e.IsRepeat && e.Key == _consumedKey) { e.Handled = true; return; }
            // Enter and Escape are taken only outside an editing DataGrid cell and only when an
            // edit or error is pending; otherwise they continue to normal handling.
            if ((e.Key == Key.Return || e.Key == Key.Escape) && !InDataGridEdit()
                && (HasUncommittedText || InputFeedback.GetHasError(this)))
            {
                if (e.Key == Key.Escape) { CancelInput(); } else { CommitInput(); }
                _consumedKey = e.Key;
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            // Escape during composition cancels it, so _composing is cleared on that KeyUp and
            // later Enter or Escape presses are handled again.
            if (_composing
                && (e.Key == Key.Escape || e.Key == Key.ImeProcessed && e.ImeProcessedKey == Key.Escape))
            { _composing = false; base.OnPreviewKeyUp(e); return; }
            // The KeyUp of a consumed Enter or Escape is marked handled too, and this ends repeat
            // suppression for that key.
            if (e.Key == _consumedKey) { e.Handled = true; _consumedKey = Key.None; }
            base.OnPreviewKeyUp(e);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Focus landing on the control itself, for example by Tab, is forwarded to the text
            // box; focus that arrives inside a part is left alone.
            if (ReferenceEquals(e.OriginalSource, this)) { _textBox?.Focus(); }
        }

        private bool IsTextSource(DependencyObject current)
        {
            // The walk stops at this control, so any source in the template outside the text box
            // yields false.
            while (current != null && !ReferenceEquals(current, this))
            {
                if (ReferenceEquals(current, _textBox)) { return true; }
                // Elements that are not Visual, such as text content elements, have no visual
                // parent, so their logical parent is used instead.
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>仅 DataGrid 单元格自身处于编辑态时让 Enter/Escape 留给网格（合成排除由调用方负责）。</summary>
        private bool InDataGridEdit()
        {
            for (DependencyObject current = this; current != null; current =
                current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            {
                // The nearest DataGridCell decides: an editing cell keeps Enter and Escape, while
                // a non-editing cell, or no cell at all, leaves them to this control.
                if (current is DataGridCell cell) { return cell.IsEditing; }
            }
            return false;
        }
    }
}
