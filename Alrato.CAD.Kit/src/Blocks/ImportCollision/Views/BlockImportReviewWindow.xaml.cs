/*
 * Shows the outcome of a previewed block import: source path, units, insertion placement, counts
 * of affected references and attributes, and the name mapping rows, next to a checklist of
 * same-name conflicts where the user ticks the targets to replace. Any change to a tick disables
 * Apply and the preview data until a new preview is run. The window closes through Complete with
 * an Action of Preview, Back or Apply. The caller then reads Action, and reads Decisions to get
 * the ticked rows.
 */
using Alrato.UI.Wpf.Theming;
using Alrato.UI.Wpf.Windows;
using Alrato.CAD.Kit.Blocks.ImportCollision.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Views;

public partial class BlockImportReviewWindow : FsWindow
{
    private readonly Choice[] choices;

    internal BlockImportReviewWindow(
        IEnumerable<BlockImportConflictRow> conflicts,
        BlockImportSummary summary,
        BlockImportPlacement placement,
        IReadOnlyDictionary<string, BlockImportConflictAction> decisions,
        string? reviewError,
        ThemeVariant theme)
    {
        Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
        new ThemeService().Apply(this, theme);
        InitializeComponent();
        // A row starts ticked only when decisions has a key for its source name, whatever action
        // that key maps to; how keys match depends on the comparer of the dictionary passed in.
        choices = conflicts.Select(row => new Choice(row, decisions.ContainsKey(row.SourceName))).ToArray();
        // Handlers are attached after each Choice is built with its initial state, so opening the
        // window does not by itself invalidate the preview.
        foreach (Choice choice in choices) choice.PropertyChanged += (_, _) => InvalidatePreview();
        Conflicts.ItemsSource = choices;
        Conflicts.Visibility = choices.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ConflictSummary.Text = choices.Length == 0
            ? "本次没有需要裁决的同名块。"
            : "各同名块默认保留双方。勾选要替换的目标，再更新预览。";
        SourcePath.Text = summary.SourcePath;
        SourcePath.ToolTip = summary.SourcePath;
        Scope.Text = $"最终根块：{summary.RootName}；源单位：{summary.SourceUnits}；目标单位：{summary.TargetUnits}。";
        Placement.Text = $"插入点（WCS）：({placement.X:G9}, {placement.Y:G9}, {placement.Z:G9})；" +
            $"比例：{placement.Scale:G9}；绕世界 Z 轴：{placement.Rotation * (180.0 / System.Math.PI):G9}°。";
        Impact.Text = $"受影响的既有引用：直接 {summary.DirectReferences}、间接 {summary.IndirectReferences}；" +
            $"补充非恒定属性 {summary.AddedAttributes}、保留旧属性 {summary.RetainedExtraAttributes}。";
        Spaces.Text = summary.Spaces.Count == 0 ? "" : "影响空间或所有者：" + string.Join("、", summary.Spaces);
        Mappings.ItemsSource = summary.Names.Select(row => new Mapping(
            row.Kind,
            row.SourceName,
            row.TargetName,
            row.ReplaceTarget ? "替换目标" : "新增或保留双方")).ToArray();
        if (reviewError != null)
        {
            // InvalidatePreview overwrites Status, so it runs first and the review error is
            // written afterwards.
            InvalidatePreview();
            Status.Text = reviewError;
        }
    }

    internal BlockImportReviewAction Action { get; private set; }

    /// <summary>
    /// Rebuilt on every read and holds only ticked rows, each mapped to ReplaceTarget; unticked
    /// rows are left out. Two rows whose source names differ only in case would make ToDictionary
    /// throw.
    /// </summary>
    internal IReadOnlyDictionary<string, BlockImportConflictAction> Decisions =>
        choices.Where(item => item.Replace)
            .ToDictionary(
                item => item.SourceName,
                _ => BlockImportConflictAction.ReplaceTarget,
                System.StringComparer.OrdinalIgnoreCase);

    private void InvalidatePreview()
    {
        ApplyButton.IsEnabled = false;
        RefreshButton.IsEnabled = true;
        PreviewData.IsEnabled = false;
        Status.Text = "替换选择已变化，请更新预览后核对。";
    }
    private void Refresh_Click(object sender, RoutedEventArgs e) => Complete(BlockImportReviewAction.Preview);
    private void Back_Click(object sender, RoutedEventArgs e) => Complete(BlockImportReviewAction.Back);
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // IsEnabled is checked again, so an Apply that arrives while the preview is stale does
        // nothing.
        if (ApplyButton.IsEnabled) Complete(BlockImportReviewAction.Apply);
    }
    private void Complete(BlockImportReviewAction action)
    {
        // Action is set before Close, so the caller sees it once the window has closed; if the
        // window is closed any other way, Action keeps its default.
        Action = action;
        Close();
    }

    private sealed class Choice : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly BlockImportConflictRow conflict;
        private bool replace;

        internal Choice(BlockImportConflictRow conflict, bool replace)
        {
            this.conflict = conflict;
            this.replace = replace;
        }

        public string SourceName => conflict.SourceName;
        public string TargetName => conflict.TargetName;
        public string KeepName => conflict.KeepName;
        public bool Replace
        {
            get => replace;
            set
            {
                // Writing the same value again raises no event, so re-binding an unchanged
                // checkbox does not invalidate the preview.
                if (value == replace) return;
                replace = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Replace)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    private sealed record Mapping(string Kind, string SourceName, string TargetName, string Decision);
}
