/*
 * Shows a layer merge dialog in one of two modes: input mode when no plan is passed, and review
 * mode when a plan is passed. Each button stores a LayerMergeAction in Action and closes the
 * window, and the caller then reads Action and Input. Cancel and Escape close without setting
 * Action, so it keeps its default value. Both layer pickers read the same fixed layer list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alrato.CAD.Kit.Layers.Merge.Models;
using Alrato.UI.CAD.Layers;
using Alrato.UI.Wpf.Theming;
using Alrato.UI.Wpf.Windows;

namespace Alrato.CAD.Kit.Layers.Merge.Views;

internal partial class LayerMergeWindow : FsWindow
{
  internal LayerMergeWindow(
    LayerMergeInput input,
    IReadOnlyList<CadLayerItem> layers,
    string feedback,
    ThemeVariant theme,
    LayerMergePlan? plan = null)
  {
    InitializeComponent();
    Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
    new ThemeService().Apply(this, theme);
    Input = input;
    // Both selectors share one snapshot, so they list exactly the layers the caller passed in and
    // never query the drawing again.
    var snapshot = new FixedLayerSnapshot(layers);
    Source.SnapshotProvider = snapshot;
    Target.SnapshotProvider = snapshot;
    if (plan is null)
    {
      Source.SelectedLayerName = input.Source;
      Target.SelectedLayerName = input.Target;
      // The delete-source box is enabled only when the given source name matched a listed layer.
      DeleteSource.IsEnabled = Source.SelectedItem is CadLayerItem;
      DeleteSource.IsChecked = input.DeleteSource;
      Source.SelectionChanged += OnSourceChanged;
      Feedback.Text = feedback;
      return;
    }
    Inputs.Visibility = Visibility.Collapsed;
    Review.Visibility = Visibility.Visible;
    PreviewButton.Visibility = Visibility.Collapsed;
    BackButton.Visibility = Visibility.Visible;
    // A plan with no candidates and DeleteSourceLayer false has no work, so Apply stays hidden and
    // the no-changes line is added. A same-layer plan never has work.
    var hasWork = !plan.IsSameLayer && (plan.Candidates.Count > 0 || plan.DeleteSourceLayer);
    ApplyButton.Visibility = hasWork && plan.Blockers.Count == 0
      ? Visibility.Visible
      : Visibility.Collapsed;
    ApplyButton.Content = plan.DeleteSourceLayer ? "迁移并删除源层" : "应用迁移";
    var delete = plan.DeleteSourceLayer
      ? "删除源层（无法清理时整次回滚）"
      : "保留源层";
    var lines = new List<string>
    {
      $"源层「{input.Source}」→ 目标层「{input.Target}」",
      $"迁移 {plan.Candidates.Count} 个实体，其中 ByLayer 颜色 {plan.Candidates.Count(x => x.ByLayerColor)} 个。",
      $"执行后{delete}。"
    };
    // Adds one line per distinct Location with its count; for example, three candidates in one
    // location give a single line ending in 3.
    lines.AddRange(plan.Candidates.GroupBy(x => x.Location)
      .Select(x => $"{x.Key}：{x.Count()}"));
    lines.AddRange(plan.Warnings.Select(x => "提示：" + x));
    lines.AddRange(plan.Blockers.Select(x => "阻塞：" + x));
    if (!hasWork && plan.Blockers.Count == 0) lines.Add("没有需要写入的变化。");
    Summary.Text = string.Join(System.Environment.NewLine, lines);
  }
  internal LayerMergeInput Input { get; private set; }
  internal LayerMergeAction Action { get; private set; }
  private void Preview(object sender, RoutedEventArgs args)
  {
    SaveInput();
    // SaveInput maps an unselected picker to an empty string, so a missing layer shows feedback
    // and keeps the window open.
    if (Input.Source.Length == 0 || Input.Target.Length == 0)
      Feedback.Text = "请选择源层和目标层。";
    else CloseWith(LayerMergeAction.Preview);
  }
  private void PickSource(object sender, RoutedEventArgs args)
  {
    SaveInput();
    CloseWith(LayerMergeAction.PickSource);
  }
  private void PickTarget(object sender, RoutedEventArgs args)
  {
    SaveInput();
    CloseWith(LayerMergeAction.PickTarget);
  }
  private void Cancel(object sender, RoutedEventArgs args) => Close();
  protected override void OnKeyDown(KeyEventArgs args)
  {
    // The base handler runs first, and Escape closes the window only if nothing else marked the
    // key as handled.
    base.OnKeyDown(args);
    if (args.Key == Key.Escape && !args.Handled)
    {
      args.Handled = true;
      Close();
    }
  }
  private void Back(object sender, RoutedEventArgs args) =>
    CloseWith(LayerMergeAction.Back);
  private void Apply(object sender, RoutedEventArgs args) =>
    CloseWith(LayerMergeAction.Apply);
  private void OnSourceChanged(
    object sender,
    SelectionChangedEventArgs args)
  {
    var value = Source.SelectedItem as CadLayerItem;
    DeleteSource.IsEnabled = value is not null;
    if (value is null) return;
    // The checkbox value is copied into Input before WithSource runs. The box is then set from the
    // result, so it shows whatever DeleteSource value WithSource leaves.
    Input = (Input with
    {
      DeleteSource = DeleteSource.IsChecked == true
    }).WithSource(value.Name);
    DeleteSource.IsChecked = Input.DeleteSource;
  }
  private void SaveInput()
  {
    // Target and DeleteSource are set first and the source is applied last, so WithSource sees the
    // current checkbox state.
    Input = Input with
    {
      Target = (Target.SelectedItem as CadLayerItem)?.Name ?? "",
      DeleteSource = DeleteSource.IsChecked == true
    };
    Input = Input.WithSource((Source.SelectedItem as CadLayerItem)?.Name ?? "");
  }
  private void CloseWith(LayerMergeAction action)
  {
    Action = action;
    Close();
  }
  /// <summary>
  /// Returns the same list for every documentToken.
  /// </summary>
  private sealed class FixedLayerSnapshot : ICadLayerSnapshotProvider
  {
    private readonly IReadOnlyList<CadLayerItem> items;
    public FixedLayerSnapshot(IReadOnlyList<CadLayerItem> layers) => items = layers;
    public IReadOnlyList<CadLayerItem> GetLayersSnapshot(
      nint documentToken = default) => items;
  }
}
