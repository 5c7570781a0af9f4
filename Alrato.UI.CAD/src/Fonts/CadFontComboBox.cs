/*
 * An editable WPF font picker that keeps a local draft apart from the bound Value and writes it to
 * the source only when CommitInput succeeds. Typing or picking an item starts a draft through
 * BeginDraft, which records the binding expression and DataContext so a later commit can refuse if
 * either has changed. RefreshOptions rebuilds the filtered list with recent items first and
 * restores the draft text and caret. The _updating flag keeps those programmatic writes from
 * re-entering the text and selection handlers. IME composition pauses refreshing until the
 * composed text arrives, and Escape and Enter are caught in the preview key handler to cancel or
 * commit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Alrato.UI.CAD.DataGrid;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.CAD.Fonts;

/// <summary>带类型过滤、一次性候选与草稿提交边界的标准字体选择框。</summary>
public sealed class CadFontComboBox : UserControl, IInputCommitParticipant
{
    /// <summary>
    /// The Explicit update trigger keeps the source from changing as the control edits. Any Value
    /// change that does not happen during a commit discards the current draft.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(string), typeof(CadFontComboBox), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, null, false, UpdateSourceTrigger.Explicit));
    /// <summary>
    /// Setting Candidates validates the sequence and copies it into an array. Later changes to the
    /// same enumerable are not seen until the property is set again.
    /// </summary>
    public static readonly DependencyProperty CandidatesProperty = DependencyProperty.Register(nameof(Candidates), typeof(IEnumerable<CadFontItem>), typeof(CadFontComboBox), new PropertyMetadata(null, (d, _) => ((CadFontComboBox)d).ReadCandidates()));
    /// <summary>
    /// A Role change re-filters with an empty query, so a typed filter is dropped while the draft
    /// text stays.
    /// </summary>
    public static readonly DependencyProperty RoleProperty = DependencyProperty.Register(nameof(Role), typeof(CadFontRole), typeof(CadFontComboBox), new PropertyMetadata(CadFontRole.Any, (d, _) => ((CadFontComboBox)d).RefreshOptions("")));
    /// <summary>
    /// This only disables the inner combo box; CommitInput checks IsReadOnly again through
    /// CadEditorBinding.CanEdit.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(CadFontComboBox), new PropertyMetadata(false, (d, e) => ((CadFontComboBox)d)._selector.IsEnabled = !(bool)e.NewValue));

    /// <summary>
    /// Sorting gives items outside the recent list this value as their index, so they always come
    /// after every recent item.
    /// </summary>
    private const int RecentLimit = 6;
    private readonly ComboBox _selector;
    private CadFontItem[] _items = [];
    /// <summary>
    /// Holds item ids, most recent first. ReadCandidates prunes ids that vanish, which RecentItems
    /// relies on because it uses First.
    /// </summary>
    private readonly List<string> _recent = [];
    private string _draft = "";
    /// <summary>
    /// Set only when the draft came from picking a list item, and cleared on any typed change. This
    /// lets FindDraftCandidate prefer that exact item over a text match.
    /// </summary>
    private string? _draftId;
    /// <summary>
    /// Snapshot taken when a draft starts; CommitInput compares it by reference to detect rebinding
    /// during an edit.
    /// </summary>
    private BindingExpression? _editBinding;
    private object? _editContext;
    private bool _editing;
    /// <summary>
    /// True while the control itself sets ItemsSource, SelectedItem or Text, so SelectionChanged
    /// and TextChanged ignore those writes.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// True while Accept writes the source, so the resulting Value or DataContext change does not
    /// cancel the draft being committed.
    /// </summary>
    private bool _accepting;
    private bool _composing;
    /// <summary>
    /// Remembers whether the last Escape press was used, so auto-repeat presses are swallowed too
    /// until the key is released.
    /// </summary>
    private bool _escapeConsumed;

    public CadFontComboBox()
    {
        // Built-in text search is off because RefreshOptions does the filtering, and
        // StaysOpenOnEdit keeps the list open while typing.
        _selector = new ComboBox { IsEditable = true, IsTextSearchEnabled = false, StaysOpenOnEdit = true, MaxDropDownHeight = 360, VerticalContentAlignment = VerticalAlignment.Center };
        Focusable = true;
        // The outer control is focusable but not a tab stop; OnGotKeyboardFocus passes focus on to
        // the inner combo box.
        IsTabStop = false;
        Content = _selector;
        TextSearch.SetTextPath(_selector, nameof(CadFontItem.Declaration));
        _selector.ItemTemplate = CreateItemTemplate();
        _selector.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        ScrollViewer.SetCanContentScroll(_selector, true);
        VirtualizingPanel.SetIsVirtualizing(_selector, true);
        VirtualizingPanel.SetVirtualizationMode(_selector, VirtualizationMode.Recycling);
        InputFeedback.SetEnable(this, true);
        _selector.Loaded += (_, _) => { if (_selector.Template?.FindName("PART_EditableTextBox", _selector) is TextBox box) box.SetCurrentValue(VerticalContentAlignmentProperty, VerticalAlignment.Center); };
        _selector.SelectionChanged += SelectionChanged;
        _selector.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(TextChanged));
        // The drop-down is filtered by the draft only when it differs from Value; otherwise it
        // shows every item that matches the role.
        _selector.DropDownOpened += (_, _) => RefreshOptions(HasUncommittedText ? _draft : "");
        TextCompositionManager.AddPreviewTextInputStartHandler(_selector, (_, _) => _composing = true);
        _selector.PreviewTextInput += CompositionCompleted;
        PreviewKeyDown += OnKeyDown;
        PreviewKeyUp += (_, e) => { if (e.Key == Key.Escape) _escapeConsumed = false; };
        // If focus leaves entirely during composition, the composition counts as ended and the
        // list catches up with the draft.
        _selector.LostKeyboardFocus += (_, _) =>
        {
            if (_selector.IsKeyboardFocusWithin || !_composing) return;
            _composing = false;
            RefreshOptions(_draft);
        };
        // A new DataContext means a different target, so the draft is dropped unless a commit is
        // in progress.
        DataContextChanged += (_, _) => { if (!_accepting) CancelInput(); };
        Unloaded += (_, _) => { _composing = false; _selector.IsDropDownOpen = false; };
    }

    public string Value { get => (string?)GetValue(ValueProperty) ?? ""; set => SetValue(ValueProperty, value); }
    public IEnumerable<CadFontItem>? Candidates { get => (IEnumerable<CadFontItem>?)GetValue(CandidatesProperty); set => SetValue(CandidatesProperty, value); }
    public CadFontRole Role { get => (CadFontRole)GetValue(RoleProperty); set => SetValue(RoleProperty, value); }
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public Func<bool>? IsContextValid { get; set; }
    /// <summary>
    /// Setting this starts a draft the same way typing does, with no picked item id.
    /// </summary>
    public string DraftText
    {
        get => _draft;
        set
        {
            BeginDraft(); _draft = value ?? ""; _draftId = null; RefreshOptions(_draft); InputFeedback.Clear(this);
        }
    }
    public bool IsDropDownOpen { get => _selector.IsDropDownOpen; set => _selector.IsDropDownOpen = value; }
    /// <summary>
    /// Throws if a recent id is missing from _items, which the pruning in ReadCandidates prevents.
    /// </summary>
    public IReadOnlyList<CadFontItem> RecentItems => _recent.Select(id => _items.First(item => item.Id == id)).ToArray();
    /// <summary>
    /// The comparison is ordinal, so a change only in letter case still counts as uncommitted.
    /// </summary>
    public bool HasUncommittedText => !string.Equals(_draft, Value, StringComparison.Ordinal);
    /// <summary>
    /// Raised on every rejection, so callers can notice a new failure even when the message
    /// repeats.
    /// </summary>
    public long CommitFailureVersion { get; private set; }

    public bool CommitInput()
    {
        // With nothing changed and no error shown, there is nothing to commit, and it succeeds
        // without touching the binding.
        if (!HasUncommittedText && !InputFeedback.GetHasError(this)) return true;
        if (_composing) return Reject("请先完成输入法组字。");
        if (!CadEditorBinding.CanEdit(this, IsReadOnly) || IsContextValid?.Invoke() == false) return Reject("当前字体字段不可提交，请确认文档和只读状态。");
        // BeginDraft captured these when the draft started. A different binding or DataContext
        // means the draft belongs to another target.
        if (_editing && (!ReferenceEquals(_editBinding, GetBindingExpression(ValueProperty))
                         || !ReferenceEquals(_editContext, DataContext))) return Reject("绑定目标已变化，请取消草稿后重新输入。");
        if (GetBindingExpression(ValueProperty)?.ParentBinding.IsAsync == true)
            return Reject("字体提交需要同步绑定才能确认源值是否接受。");
        if (_draft.IndexOfAny(['\r', '\n', '\0']) >= 0) return Reject("字体声明不能包含换行或空字符。");
        var resolved = FindDraftCandidate();
        // A draft that matches no candidate still goes to Accept; only a matched item of the wrong
        // kind is refused here.
        if (resolved is not null && !MatchesRole(resolved)) return Reject("该字体类别不适用于当前字段。");
        _accepting = true;
        try
        {
            if (!CadEditorBinding.Accept(this, ValueProperty, _draft, out var error)) return Reject(error!);
        }
        finally { _accepting = false; }
        _editing = false;
        _editBinding = null; _editContext = null;
        InputFeedback.Clear(this);
        if (resolved is not null)
        {
            // Moves the id to the front and trims the list to six. Example: with [a,b,c,d,e,f],
            // committing g gives [g,a,b,c,d,e,f], then f is removed.
            _recent.Remove(resolved.Id); _recent.Insert(0, resolved.Id);
            if (_recent.Count > RecentLimit) _recent.RemoveAt(RecentLimit);
        }
        _selector.IsDropDownOpen = false;
        return true;
    }

    /// <summary>
    /// Resets the draft to Value, forgets the binding snapshot, clears the error and shows the
    /// unfiltered list.
    /// </summary>
    public void CancelInput()
    {
        _selector.IsDropDownOpen = false;
        _editing = false; _editBinding = null; _editContext = null;
        _draft = Value; _draftId = null;
        RefreshOptions("");
        InputFeedback.Clear(this);
    }

    /// <summary>
    /// Escape works in two steps: first it closes the drop-down, then it discards the draft. It
    /// returns false when there is nothing to do, so the key is left unhandled.
    /// </summary>
    public bool TryHandleEscape()
    {
        if (IsDropDownOpen) { IsDropDownOpen = false; return true; }
        if (!HasUncommittedText && !InputFeedback.GetHasError(this)) return false;
        CancelInput();
        return true;
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    { var box = (CadFontComboBox)d; if (!box._accepting) box.CancelInput(); }

    private void ReadCandidates()
    {
        var candidates = (Candidates?.ToArray()) ?? [];
        // Ids must be non-blank and distinct because the recent list and _draftId find items by
        // id. On failure the previous _items stay in place.
        if (candidates.Any(item => string.IsNullOrWhiteSpace(item.Id)) || candidates.Select(item => item.Id).Distinct().Count() != candidates.Length)
            throw new ArgumentException("字体候选需要非空且唯一的稳定标识。", nameof(Candidates));
        _items = candidates;
        _recent.RemoveAll(id => !_items.Any(item => item.Id == id));
        RefreshOptions("");
    }

    /// <summary>
    /// Shape fonts match no role. Primary accepts anything but BigFont, the BigFont role accepts
    /// only Unknown or BigFont, and other roles accept the rest.
    /// </summary>
    private bool MatchesRole(CadFontItem item) => item.Kind != CadFontKind.Shape && Role switch
    {
        CadFontRole.Primary => item.Kind != CadFontKind.BigFont,
        CadFontRole.BigFont => item.Kind is CadFontKind.Unknown or CadFontKind.BigFont,
        _ => true
    };

    private CadFontItem? FindDraftCandidate()
    {
        // The picked item wins only while its declaration still equals the draft exactly.
        if (_draftId is not null && _items.FirstOrDefault(item => item.Id == _draftId && item.Declaration == _draft) is { } selected) return selected;
        var declaration = _draft.Trim();
        // Otherwise the draft is compared with each declaration, both trimmed and ignoring case. A
        // name that matches two items stays unresolved; Take(2) stops at the second match.
        var matches = _items.Where(item => string.Equals(item.Declaration.Trim(), declaration, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    private void RefreshOptions(string query)
    {
        if (_composing) return;
        var box = _selector.Template?.FindName("PART_EditableTextBox", _selector) as TextBox;
        // Setting ItemsSource and Text moves the caret, so the selection is saved first. It is
        // restored clamped to the draft: start 8 and length 3 on a 5-character draft become
        // Select(5, 0).
        var start = box?.SelectionStart ?? _draft.Length; var length = box?.SelectionLength ?? 0;
        _updating = true;
        try
        {
            _selector.ItemsSource = _items.Where(item => MatchesRole(item) && MatchesQuery(item, query))
                .OrderBy(item => { var index = _recent.IndexOf(item.Id); return index < 0 ? RecentLimit : index; })
                .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
            var exact = FindDraftCandidate();
            // The exact item is selected only if the current filter still shows it.
            _selector.SelectedItem = exact is not null && ((CollectionView)_selector.Items).Contains(exact) ? exact : null;
            _selector.Text = _draft;
            box?.Select(Math.Min(start, _draft.Length), Math.Min(length, _draft.Length - Math.Min(start, _draft.Length)));
            UpdateDetails(exact);
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// An empty query matches every item; otherwise the query must appear, ignoring case, in any of
    /// the four text fields.
    /// </summary>
    private static bool MatchesQuery(CadFontItem item, string query) =>
        query.Length == 0 || item.DisplayName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
        || item.Declaration.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
        || item.SearchAliases.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
        || item.ResolvedPath.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

    private void BeginDraft()
    {
        // Only the first edit of a draft records the snapshot, so later edits cannot hide a
        // binding change.
        if (_editing) return;
        _editing = true; _editBinding = GetBindingExpression(ValueProperty); _editContext = DataContext;
    }

    private void SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, which the list can report after a refilter, is ignored.
        if (_updating || _selector.SelectedItem is not CadFontItem item) return;
        BeginDraft(); _draft = item.Declaration; _draftId = item.Id;
        // Written under _updating so TextChanged does not treat it as typing and clear _draftId.
        _updating = true; try { _selector.Text = _draft; } finally { _updating = false; }
        InputFeedback.Clear(this);
        UpdateDetails(item);
    }

    private void TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating || _selector.Text == _draft) return;
        BeginDraft(); _draft = _selector.Text; _draftId = null; InputFeedback.Clear(this);
        if (!_composing)
        {
            RefreshOptions(_draft);
            // Opens the list only when the control is loaded and the user's focus is inside it,
            // not for text set from code.
            if (IsLoaded && _selector.IsKeyboardFocusWithin) _selector.IsDropDownOpen = true;
        }
    }

    private void CompositionCompleted(object sender, TextCompositionEventArgs e)
    {
        // The callback runs after the current input event ends. By then TextChanged has taken the
        // composed text into _draft without refreshing, so the list is brought up to date here.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            _composing = false;
            if (IsLoaded) RefreshOptions(_draft);
        });
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Keystrokes that belong to an IME composition are left alone.
        if (_composing || e.Key == Key.ImeProcessed || e.Handled) return;
        if (e.Key == Key.Escape && e.IsRepeat && _escapeConsumed) { e.Handled = true; return; }
        // In a DataGrid cell that is being edited, the grid's own Escape and Enter handling
        // applies.
        if (Alrato.UI.CAD.DataGrid.CadEditorBinding.Ancestor<DataGridCell>(this) is { IsEditing: true }) return;
        if (e.Key == Key.Escape) { _escapeConsumed = TryHandleEscape(); e.Handled = _escapeConsumed; }
        else if (e.Key == Key.Enter)
        {
            // While the list is open, Enter is left to the combo box to pick the highlighted item.
            if (IsDropDownOpen) return;
            CommitInput();
            // Enter is handled even when the commit fails, because the failure is shown through
            // InputFeedback.
            e.Handled = true;
        }
    }

    private bool Reject(string error)
    {
        CommitFailureVersion++;
        InputFeedback.SetError(this, error);
        System.Diagnostics.Debug.WriteLine($"[CadFont] commit rejected {error}");
        return false;
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this)) _selector.Focus();
    }

    /// <summary>
    /// Each row shows the display name, trimmed with an ellipsis, above a smaller, dimmer summary,
    /// with the details text as its tooltip.
    /// </summary>
    private static DataTemplate CreateItemTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(MarginProperty, new Thickness(2, 3, 8, 3));
        panel.SetBinding(ToolTipProperty, new Binding(nameof(CadFontItem.DetailsText)));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadFontItem.DisplayName)));
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        panel.AppendChild(name);
        var detail = new FrameworkElementFactory(typeof(TextBlock));
        detail.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadFontItem.Summary)));
        detail.SetValue(FontSizeProperty, 11.0);
        detail.SetValue(OpacityProperty, 0.75);
        panel.AppendChild(detail);
        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>
    /// Rebuilds the combo box tooltip: details of the resolved item, or a hint for an empty or
    /// unresolved draft, followed by a sample rendered in the font when one can be found.
    /// </summary>
    private void UpdateDetails(CadFontItem? item)
    {
        var panel = new StackPanel { MaxWidth = 460 };
        panel.Children.Add(new TextBlock
        {
            Text = item?.DetailsText ?? (_draft.Length == 0 ? "输入名称或路径，或展开选择字体。"
                : $"{_draft}\n未在当前候选中解析，交由调用方预检。"),
            TextWrapping = TextWrapping.Wrap
        });
        var family = ResolvePreviewFamily(item);
        var preview = new TextBlock
        {
            Text = family is null ? "当前候选无字体渲染预览。" : "Aa 123 中文样字",
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        if (family is not null)
        {
            preview.FontFamily = family;
            preview.FontSize = 18;
        }
        panel.Children.Add(preview);
        _selector.ToolTip = panel;
    }

    /// <summary>
    /// Only resolved Windows fonts with a family name get a preview. The name must equal a system
    /// family's Source or one of its localized names, ignoring case.
    /// </summary>
    private static FontFamily? ResolvePreviewFamily(CadFontItem? item) =>
        item is { Kind: CadFontKind.Windows, Status: CadFontStatus.Resolved, WindowsFamilyName.Length: > 0 }
            ? System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(family => string.Equals(family.Source, item.WindowsFamilyName, StringComparison.OrdinalIgnoreCase)
                || family.FamilyNames.Values.Any(name => string.Equals(name, item.WindowsFamilyName, StringComparison.OrdinalIgnoreCase)))
            : null;
}
