/*
 * Collects import settings: a named block from the catalog or the whole model space, an optional
 * root name, a scale and a rotation, with a searchable list of block names. Continue checks the
 * inputs in order and stops at the first failure, showing a message and focusing the field. Only
 * when every check passes does it set AcceptedSettings and close, so a window closed any other way
 * leaves AcceptedSettings null.
 */
using Alrato.UI.Wpf.Theming;
using Alrato.UI.Wpf.Windows;
using Alrato.CAD.Kit.Blocks.ImportCollision.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Views;

internal sealed record BlockImportSettings(
    BlockImportSourceKind Kind,
    string? BlockName,
    string? RootName,
    double Scale,
    double Rotation);

public partial class BlockImportSettingsWindow : FsWindow
{
    private readonly ICollectionView names;

    internal BlockImportSettingsWindow(
        BlockImportSourceCatalog catalog,
        BlockImportSettings settings,
        ThemeVariant theme,
        string? previewError)
    {
        Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
        new ThemeService().Apply(this, theme);
        InitializeComponent();
        SourcePath.Text = catalog.SourcePath;
        SourcePath.ToolTip = catalog.SourcePath;
        SourceUnits.Text = "源单位：" + catalog.Units + "。坐标数值按原值导入。";
        names = new ListCollectionView(new List<string>(catalog.BlockNames));
        // The search text is read each time the view refreshes; when it trims to empty, IndexOf
        // returns 0 and every name is shown.
        names.Filter = name => name is string item
            && item.IndexOf(Search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        Blocks.ItemsSource = names;
        Blocks.SelectedItem = settings.BlockName;
        // Index 0 means named block and 1 means model space; Mode_SelectionChanged and
        // Continue_Click use the same mapping.
        Mode.SelectedIndex = settings.Kind == BlockImportSourceKind.NamedBlock ? 0 : 1;
        RootName.Text = settings.RootName;
        Scale.Value = settings.Scale;
        Angle.Value = settings.Rotation;
        Error.Text = previewError ?? "";
    }

    internal BlockImportSettings? AcceptedSettings { get; private set; }

    private void Mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CatalogPane.IsEnabled = Mode.SelectedIndex == 0;
        Error.Text = "";
    }

    /// <summary>
    /// names is null until the constructor assigns it, so a text change raised before that is
    /// ignored.
    /// </summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e) => names?.Refresh();

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        bool block = Mode.SelectedIndex == 0;
        if (block && Blocks.SelectedItem is not string)
        {
            Error.Text = "请选择可见的命名块，或切换为导入模型空间。";
            return;
        }
        if (!RootName.IsValid)
        {
            Error.Text = "请填写有效的块名称，或留空使用源名称。";
            RootName.Focus();
            return;
        }
        // Zero is rejected and negative values are accepted; CommitInput must succeed before Value
        // is read.
        if (!Scale.CommitInput() || Scale.Value is not double scale || scale == 0)
        {
            Error.Text = "比例必须是有限非零数。负值表示镜像。";
            Scale.Focus();
            return;
        }
        if (!Angle.CommitInput() || Angle.Value is not double angle)
        {
            Error.Text = "请输入绕世界 Z 轴的有效角度。";
            Angle.Focus();
            return;
        }
        AcceptedSettings = new BlockImportSettings(
            block ? BlockImportSourceKind.NamedBlock : BlockImportSourceKind.ModelSpace,
            Blocks.SelectedItem as string,
            RootName.Text,
            scale,
            angle);
        Close();
    }
}
