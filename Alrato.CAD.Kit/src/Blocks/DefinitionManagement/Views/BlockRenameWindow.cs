/*
 * Dialog for renaming a batch of block definitions in one grid, where each row wraps a target and
 * holds the edited new name. Any change to a row's TargetName disables the confirm button and asks
 * for a fresh review, so confirmation always follows a review of the current names. Review commits
 * the open edit, sends every row's source and target name to the supplied callback, shows the
 * returned counts and effect text, and enables confirmation only when the summary says it will
 * write. Apply sets Accepted and closes; the caller reads Accepted after the window closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Models;
using Alrato.UI.CAD.Text;

namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Views;

internal sealed class BlockRenameWindow : Window {
    /// <summary>
    /// One row per target, in input order; the same array is the grid's ItemsSource and the source
    /// of the rename list sent to review.
    /// </summary>
    private readonly RenameRow[] _rows;
    /// <summary>
    /// Callback that checks a full rename list and returns its summary; it may throw, and Review
    /// shows the exception message.
    /// </summary>
    private readonly Func<IReadOnlyList<BlockDefinitionRename>, BlockDefinitionSummary> _review;
    private readonly DataGrid _grid;
    private readonly TextBlock _feedback;
    private readonly Button _apply;

    internal BlockRenameWindow(IReadOnlyList<BlockRenameTarget> targets, Func<IReadOnlyList<BlockDefinitionRename>, BlockDefinitionSummary> review) {
        _review = review;
        _rows = targets.Select(target => new RenameRow(target)).ToArray();
        Title = "批量重命名块定义"; Width = 780; Height = 490;
        MinWidth = 540; MinHeight = 360; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        var text = new TextBlock { Text = "在同一表格编辑新名称，可交换两个定义的名称。改名会影响该定义在整张图纸中的所有引用。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(text, Dock.Top); root.Children.Add(text);
        var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) }; DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        // If any target is protected, the review button starts disabled, so Apply can never become
        // enabled and the user can only cancel.
        bool protectedPresent = _rows.Any(row => row.IsProtected);
        _feedback = new TextBlock { Text = protectedPresent ? "选中项含受保护的定义。请取消并重新选择可改名的块。" : "编辑完成后预检。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        bottom.Children.Add(_feedback);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        bottom.Children.Add(buttons);
        var reviewButton = new Button { Content = "预检", Padding = new Thickness(15, 5, 15, 5), IsEnabled = !protectedPresent };
        reviewButton.Click += Review; buttons.Children.Add(reviewButton);
        _apply = new Button { Content = "确认重命名", Padding = new Thickness(15, 5, 15, 5), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
        _apply.Click += Apply; buttons.Children.Add(_apply);
        var cancel = new Button { Content = "取消", Padding = new Thickness(15, 5, 15, 5), Margin = new Thickness(8, 0, 0, 0) };
        cancel.Click += (_, _) => Close(); buttons.Children.Add(cancel);
        _grid = new DataGrid { ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.Cell };
        _grid.Columns.Add(TextColumn("原名称", nameof(RenameRow.SourceName)));
        _grid.Columns.Add(TargetColumn());
        _grid.Columns.Add(TextColumn("状态", nameof(RenameRow.Status)));
        root.Children.Add(_grid);
        // Edits are watched on every row, so a change anywhere invalidates the last review.
        foreach (var row in _rows) row.PropertyChanged += InvalidateReview;
    }

    internal bool Accepted { get; private set; }

    /// <summary>
    /// Preview handling catches Escape even while a cell is being edited and closes without setting
    /// Accepted.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs args) {
        if (args.Key == Key.Escape) {
            args.Handled = true;
            Close();
        } else base.OnPreviewKeyDown(args);
    }

    /// <summary>
    /// Read-only column with ellipsis trimming; the tooltip binds to the same property, so a
    /// truncated name can still be read in full.
    /// </summary>
    private static DataGridTextColumn TextColumn(string title, string property) {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(ToolTipProperty, new Binding(property)));
        return new DataGridTextColumn {
            Header = title,
            Binding = new Binding(property),
            IsReadOnly = true,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            ElementStyle = style
        };
    }

    private static DataGridTemplateColumn TargetColumn() {
        var readOnly = new FrameworkElementFactory(typeof(TextBlock));
        readOnly.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        readOnly.SetBinding(TextBlock.TextProperty, new Binding(nameof(RenameRow.TargetName)));
        readOnly.SetBinding(ToolTipProperty, new Binding(nameof(RenameRow.TargetName)));
        var editor = new FrameworkElementFactory(typeof(CadSymbolNameBox));
        // Auto-trim and paste sanitizing are turned off, so the exact typed text reaches
        // TargetName and review checks it unchanged.
        editor.SetValue(CadSymbolNameBox.AutoTrimProperty, false);
        editor.SetValue(CadSymbolNameBox.SanitizePastedTextProperty, false);
        // Protected rows get a read-only editor, which matches the setter ignoring writes for
        // them.
        editor.SetBinding(TextBox.IsReadOnlyProperty, new Binding(nameof(RenameRow.IsProtected)));
        // Updating on every keystroke means typing alone disables Apply right away, before the
        // cell is committed.
        editor.SetBinding(TextBox.TextProperty, new Binding(nameof(RenameRow.TargetName)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return new DataGridTemplateColumn {
            Header = "新名称",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = new DataTemplate { VisualTree = readOnly },
            CellEditingTemplate = new DataTemplate { VisualTree = editor }
        };
    }

    private void InvalidateReview(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName != nameof(RenameRow.TargetName)) return;
        _apply.IsEnabled = false;
        _feedback.Text = "名称已更改，请重新预检。";
    }

    /// <summary>
    /// Commits the cell and then the row; &amp;&amp; skips the row commit when the cell commit
    /// fails, for example when the input cannot be committed.
    /// </summary>
    private bool CommitCell() => _grid.CommitEdit(DataGridEditingUnit.Cell, true) && _grid.CommitEdit(DataGridEditingUnit.Row, true);

    private void Review(object sender, RoutedEventArgs e) {
        // Disabled first, so every failure path below leaves confirmation off.
        _apply.IsEnabled = false;
        if (!CommitCell()) {
            _feedback.Text = "请先修正当前单元格的输入。";
            return;
        }
        try {
            // Every row is sent, including unchanged ones, so the reviewer sees the whole set, for
            // example when two names are swapped.
            var changes = _rows.Select(row => new BlockDefinitionRename(row.SourceName, row.TargetName)).ToArray();
            var summary = _review(changes);
            // A name counts as changed when the summary gives it a non-empty temporary name; with
            // 5 names and 2 temporary ones the text reads 将改名 2 项，保持原名 3 项. The reference counts
            // and effect are appended only in this branch.
            int changed = summary.Names.Count(name => name.TemporaryName.Length != 0);
            _feedback.Text = changed == 0 ? "名称未变化。" : $"将改名 {changed} 项，保持原名 {summary.Names.Count - changed} 项。"
                + $"所选定义涉及直接引用 {summary.DirectReferences}、间接引用 {summary.IndirectReferences}、属性 {summary.Attributes}。\n{summary.Effect}";
            // Apply is enabled only here, by a review that succeeded and reports that it will
            // write.
            _apply.IsEnabled = summary.WillWrite;
        } catch (Exception exception) {
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][DefinitionManagement] rename preview failed: " + exception);
            _feedback.Text = "预检未通过：" + exception.Message;
        }
    }

    private void Apply(object sender, RoutedEventArgs e) {
        // Commit comes before the IsEnabled check: if the pending edit changes a name,
        // InvalidateReview disables Apply and this check then stops confirmation.
        if (!CommitCell() || !_apply.IsEnabled) return;
        Accepted = true;
        Close();
    }

    private sealed class RenameRow : INotifyPropertyChanged {
        private readonly BlockRenameTarget _target;
        private string _targetName;

        internal RenameRow(BlockRenameTarget target) {
            _target = target;
            _targetName = target.SourceName;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public string SourceName => _target.SourceName;
        public bool IsProtected => _target.ProtectionReason != null;
        /// <summary>
        /// The protection reason takes priority; otherwise an ordinal comparison is used, so a
        /// case-only change such as Door to door counts as 待改名.
        /// </summary>
        public string Status => _target.ProtectionReason ?? (string.Equals(SourceName, TargetName, StringComparison.Ordinal) ? "保持原名" : "待改名");

        public string TargetName {
            get => _targetName;
            set {
                // Equal values raise nothing, so re-entering the same text does not invalidate the
                // review. Status is notified as well because it is derived from TargetName.
                if (IsProtected || string.Equals(_targetName, value, StringComparison.Ordinal)) return;
                _targetName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetName)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }
    }
}
