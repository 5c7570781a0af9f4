/*
 * Hosts a combo box where the user picks a dimension arrowhead as a draft that stays apart from
 * the bound Value until it is committed. RefreshItems rebuilds the list and selects the draft. It
 * runs at construction, on cancel, after a failed commit, and whenever DocumentToken, CustomItems
 * or AllowUseExisting change; those setters carry the current draft across the rebuild.
 * CommitInput checks context, read-only state and availability, then passes the draft to
 * CadEditorBinding.Accept and reports failures through InputFeedback. Enter commits and Escape
 * closes the drop-down or cancels the draft, except inside a DataGridCell that is editing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Alrato.UI.CAD.DataGrid;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.CAD.Arrows
{
    public sealed class CadArrowheadBox : UserControl, IInputCommitParticipant
    {
        /// <summary>
        /// Custom items are shown only when their DocumentToken equals this value.
        /// </summary>
        private nint _documentToken;
        /// <summary>
        /// True while RefreshItems replaces the items, so the selection changes it causes do not
        /// clear error feedback.
        /// </summary>
        private bool _isRefreshingItems;
        private IReadOnlyList<CadArrowheadItem> _customItems = Array.Empty<CadArrowheadItem>();
        private bool _allowUseExisting = true;

        /// <summary>
        /// The nested combo box disables the containers of unavailable items, so they show in the
        /// list but cannot be picked there.
        /// </summary>
        public ComboBox Input { get; } = new ArrowheadComboBox
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 320
        };

        public CadArrowheadBox()
        {
            Input.SetResourceReference(StyleProperty, "Alrato.UI.ComboBox");
            Input.ItemTemplate = CadArrowheadPresentation.Template();
            Input.SetValue(TextSearch.TextPathProperty, nameof(CadArrowheadItem.DisplayName));
            AutomationProperties.SetName(Input, "标注箭头");
            // Only selection changes made by the user clear a shown error.
            Input.SelectionChanged += (_, _) => { if (!_isRefreshingItems) ClearFeedback(); };
            Content = Input;
            // Value still holds its default, UseExisting, at this point.
            RefreshItems(Value);
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// Any change to Value, including one pushed in by a binding, runs CancelInput, which drops
        /// the draft and reselects the new value; the validation callback rejects null and values
        /// of other types.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(CadArrowheadValue), typeof(CadArrowheadBox),
                new FrameworkPropertyMetadata(CadArrowheadValue.UseExisting,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, _) => ((CadArrowheadBox)d).CancelInput()),
                value => value is CadArrowheadValue);

        /// <summary>
        /// Read-only only disables the inner combo box; CommitInput checks editability again
        /// through CadEditorBinding.CanEdit.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(CadArrowheadBox),
                new PropertyMetadata(false, (d, e) => ((CadArrowheadBox)d).Input.IsEnabled = !(bool)e.NewValue));

        public CadArrowheadValue Value
        {
            get => (CadArrowheadValue)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public CadArrowheadValue DraftValue
        {
            // Falls back to Value when nothing is selected.
            get => (Input.SelectedItem as CadArrowheadItem)?.Value ?? Value;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                // Computed before the refresh changes the selection, so setting the draft to its
                // current value keeps any error shown.
                bool changed = !DraftValue.Equals(value);
                RefreshItems(value);
                if (changed) ClearFeedback();
            }
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public Func<bool> IsContextValid { get; set; }

        public nint DocumentToken
        {
            get => _documentToken;
            set
            {
                // Read before the token changes; a draft that is no longer listed stays selected
                // as a disabled missing entry.
                var preserved = DraftValue;
                _documentToken = value;
                RefreshItems(preserved);
            }
        }

        public IReadOnlyList<CadArrowheadItem> CustomItems
        {
            get => _customItems;
            set
            {
                var preserved = DraftValue;
                _customItems = value ?? throw new ArgumentNullException(nameof(value));
                RefreshItems(preserved);
            }
        }

        public bool AllowUseExisting
        {
            get => _allowUseExisting;
            set
            {
                var preserved = DraftValue;
                _allowUseExisting = value;
                RefreshItems(preserved);
            }
        }

        /// <summary>
        /// True whenever the selected value is not Equal to Value.
        /// </summary>
        public bool HasUncommittedText => !DraftValue.Equals(Value);
        /// <summary>
        /// Bumped on every rejection, so callers can tell a new failure from an old one even when
        /// the message is the same.
        /// </summary>
        public long CommitFailureVersion { get; private set; }

        public bool CommitInput()
        {
            if (IsContextValid?.Invoke() == false)
                return Reject("图纸或页面上下文已失效，请取消草稿后重新读取。");
            // With nothing changed and no error, success is returned without calling Accept; a
            // standing error forces the draft through validation again.
            if (!HasUncommittedText && !InputFeedback.GetHasError(this)) return true;
            if (!CadEditorBinding.CanEdit(this, IsReadOnly)) return Reject("当前箭头字段为只读。");
            var value = DraftValue;
            // Missing placeholders have IsAvailable false, so they can be kept only by not
            // committing them.
            if (Input.SelectedItem is not CadArrowheadItem { IsAvailable: true })
                return Reject("所选箭头已缺失、来自其他图纸或无法识别。");
            if (!CadEditorBinding.Accept(this, ValueProperty, value, out var error))
            {
                // Rebuilding around the rejected value keeps it selected for correction, and
                // Reject sets the error after the rebuild.
                RefreshItems(value);
                return Reject(error);
            }
            ClearFeedback();
            return true;
        }

        public void CancelInput()
        {
            Input.IsDropDownOpen = false;
            RefreshItems(Value);
            ClearFeedback();
        }

        /// <summary>
        /// Builds the list in this order: the use-existing entry (if allowed), the standard
        /// catalog, then custom-block items whose token matches. For example, with token 0x10,
        /// custom items carrying 0x10 and 0x20 yield only the first. A draft matching none of these
        /// is appended as a missing placeholder, so First below always finds a match.
        /// </summary>
        private void RefreshItems(CadArrowheadValue draft)
        {
            var items = new List<CadArrowheadItem>();
            if (AllowUseExisting)
                items.Add(new CadArrowheadItem(CadArrowheadValue.UseExisting, "沿用现有设置"));
            items.AddRange(CadArrowheadCatalog.StandardItems);
            items.AddRange(_customItems.Where(i => i.Value.Kind == CadArrowheadKind.CustomBlock &&
                i.Value.DocumentToken == DocumentToken));
            if (!items.Any(i => i.Value.Equals(draft)))
                items.Add(CadArrowheadPresentation.Missing(draft));

            // The previous flag is restored rather than reset, so a nested call does not end the
            // guard early.
            bool previous = _isRefreshingItems;
            _isRefreshingItems = true;
            try
            {
                Input.ItemsSource = items.AsReadOnly();
                Input.SelectedItem = items.First(i => i.Value.Equals(draft));
            }
            finally { _isRefreshingItems = previous; }
        }

        /// <summary>
        /// Marks both the control and the inner combo box and returns false, so callers can return
        /// its result directly.
        /// </summary>
        private bool Reject(string error)
        {
            CommitFailureVersion++;
            InputFeedback.SetError(this, error);
            InputFeedback.SetError(Input, error);
            Debug.WriteLine("[CadArrowhead] commit rejected: " + error);
            return false;
        }

        private void ClearFeedback()
        {
            InputFeedback.Clear(this);
            InputFeedback.Clear(Input);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the host grid cell is editing, keys are left to the grid.
            if (CadEditorBinding.Ancestor<DataGridCell>(this) is { IsEditing: true }) return;
            if (e.Key == Key.Escape)
            {
                // The first Escape only closes an open drop-down; a second one cancels if there is
                // a draft or error, otherwise the key passes on to parents.
                if (Input.IsDropDownOpen)
                {
                    Input.IsDropDownOpen = false;
                    e.Handled = true;
                }
                else if (HasUncommittedText || InputFeedback.GetHasError(this))
                {
                    CancelInput();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Enter && !Input.IsDropDownOpen)
            {
                // Marked handled even when the commit is rejected.
                CommitInput();
                e.Handled = true;
            }
        }

        private sealed class ArrowheadComboBox : ComboBox
        {
            protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
            {
                base.PrepareContainerForItemOverride(element, item);
                // Containers are reused, so the enabled state set here is cleared again in
                // ClearContainerForItemOverride.
                if (element is ComboBoxItem container && item is CadArrowheadItem arrowhead)
                    container.SetCurrentValue(IsEnabledProperty, arrowhead.IsAvailable);
            }
            protected override void ClearContainerForItemOverride(DependencyObject element, object item)
            {
                element.ClearValue(IsEnabledProperty);
                base.ClearContainerForItemOverride(element, item);
            }
        }
    }
}
