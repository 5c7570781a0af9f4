/*
 * Runs a font-replacement session through its view model. Two font inputs, one primary and one
 * BigFont, share one candidate list built from the view model's Candidates. Replace and repair
 * commit the enabled inputs, then call ReplaceAsync with Confirm as the yes/no callback.
 * EndSession sets _ending; after that, input, confirmation and preset reloads are refused, and the
 * window closes, or it closes once the open preset editor returns. A close made while busy is held
 * back and the operation cancelled; the window closes when IsBusy turns false.
 */
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alrato.CAD.Kit.Text.Fonts.Configuration;
using Alrato.CAD.Kit.Text.Fonts.Interaction;
using Alrato.CAD.Kit.Text.Fonts.Models;
using Alrato.CAD.Kit.Text.Fonts.ViewModels;
using Alrato.UI.CAD.Fonts;
using Alrato.UI.Wpf.Editing;
namespace Alrato.CAD.Kit.Text.Fonts.Views;

internal partial class FontManagerWindow : Window
{
    private readonly FontManagerViewModel _viewModel;
    private readonly FontPresetStore _store;
    private FontPresetEditorWindow? _editor;
    /// <summary>
    /// _ending is set once, by EndSession; _closeAfterCancel marks a close that was held back until
    /// the running operation stops.
    /// </summary>
    private bool _ending, _closeAfterCancel;
    internal FontManagerWindow(FontManagerViewModel viewModel, FontPresetStore store, string title)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _store = store;
        Title = title;
        DataContext = viewModel;
        // The inputs call this delegate on each check, so they stop accepting input as soon as the
        // session ends or the view model disallows interaction.
        PrimaryInput.IsContextValid = BigFontInput.IsContextValid = () => !_ending && _viewModel.CanInteract;
        // Filled before the PropertyChanged subscription so both inputs start with the current
        // candidates.
        UpdateFontCandidates();
        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;
        viewModel.PropertyChanged += ModelChanged;
    }
    private async void OnLoaded(object sender, RoutedEventArgs args) => await _viewModel.RefreshAsync();
    private async void Rescan(object sender, RoutedEventArgs args) => await _viewModel.RefreshAsync();
    /// <summary>
    /// false selects the visible rows and true inverts them.
    /// </summary>
    private void SelectVisible(object sender, RoutedEventArgs args) => _viewModel.SelectVisible(false);
    private void InvertVisible(object sender, RoutedEventArgs args) => _viewModel.SelectVisible(true);
    private void CancelOperation(object sender, RoutedEventArgs args) => _viewModel.Cancel();
    private void CloseWindow(object sender, RoutedEventArgs args) => Close();
    private async void ReplaceSelected(object sender, RoutedEventArgs args)
    { if (CommitTargets()) await _viewModel.ReplaceAsync(false, Confirm); }
    private async void RepairMissing(object sender, RoutedEventArgs args)
    { if (CommitTargets()) await _viewModel.ReplaceAsync(true, Confirm); }
    /// <summary>
    /// Only inputs switched on by UsePrimary or UseBigFont are committed, primary first; the first
    /// one that fails gets focus and stops the command.
    /// </summary>
    private bool CommitTargets()
    {
        if (!_viewModel.CanInteract) return false;
        if (_viewModel.UsePrimary && !PrimaryInput.CommitInput()) { PrimaryInput.Focus(); return false; }
        if (_viewModel.UseBigFont && !BigFontInput.CommitInput()) { BigFontInput.Focus(); return false; }
        return true;
    }
    private void UpdateFontCandidates()
    {
        // Upper-casing makes the Id ignore case, e.g. kind TextFont, name "txt.shx", path
        // "C:\f\txt.shx" gives "TextFont|TXT.SHX|C:\F\TXT.SHX"; unmapped kinds and statuses fall
        // back to Unknown and Unverified.
        var items = _viewModel.Candidates.Select(item => new CadFontItem
        {
            Id = item.Kind + "|" + item.Name.ToUpperInvariant() + "|" + item.Resolution.ResolvedPath.ToUpperInvariant(),
            Declaration = item.Name,
            DisplayName = DisplayName(item.Name),
            Kind = item.Kind switch
            {
                ShxFontKind.TextFont => CadFontKind.ShxText,
                ShxFontKind.BigFont => CadFontKind.BigFont,
                ShxFontKind.Shape => CadFontKind.Shape,
                _ => CadFontKind.Unknown
            },
            Status = item.Resolution.Status switch
            {
                FontResolutionStatus.Resolved => CadFontStatus.Resolved,
                FontResolutionStatus.Missing => CadFontStatus.Missing,
                FontResolutionStatus.Failed => CadFontStatus.Failed,
                FontResolutionStatus.NotDeclared => CadFontStatus.NotDeclared,
                _ => CadFontStatus.Unverified
            },
            ResolvedPath = item.Resolution.ResolvedPath,
            Diagnostic = item.Resolution.Reason
        }).ToArray();
        // Both inputs receive the same array instance.
        PrimaryInput.Candidates = items;
        BigFontInput.Candidates = items;
    }
    private static string DisplayName(string declaration)
    {
        // Keeps the text after the last '/' or '\', e.g. "a\b/c.shx" gives "c.shx"; with no
        // separator the index is -1 and the whole declaration is returned.
        int index = declaration.LastIndexOfAny(['/', '\\']);
        return declaration[(index + 1)..];
    }
    private bool Confirm(FontUiPreparation preview)
    {
        // After the session has ended the replacement is refused without showing a dialog.
        if (_ending) return false;
        // Lists only decisions that require a write, at most 10, each giving the style and whether
        // its primary and BigFont are changed or kept.
        var changed = preview.Plan.Decisions.Where(item => item.RequiresWrite).Take(10)
            .Select(item => item.StyleName + "：主字体 " + (item.ReplacePrimary ? "修改" : "保持")
                + "，BigFont " + (item.ReplaceBigFont ? "修改" : "保持"));
        // The "first 10 only" note is keyed to ChangedStyleCount rather than the number of listed
        // decisions.
        var message = "将修改 " + preview.Plan.ChangedStyleCount + " 个文字样式，影响所有引用这些样式的对象。\n\n"
            + string.Join("\n", changed) + (preview.Plan.ChangedStyleCount > 10 ? "\n…仅展示前 10 项" : "")
            + "\n\n预检读取诊断：" + preview.Diagnostics.Count + "\n是否执行？取消不会写入，执行成功后可一次 Undo。";
        // No is the default button, so only an explicit Yes lets the replacement run.
        return MessageBox.Show(this, message, "确认字体替换", MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }
    private void ManagePresets(object sender, RoutedEventArgs args)
    {
        if (!_viewModel.CanInteract) return;
        try
        {
            // _editor is kept so EndSession can hand the end message to the open modal editor
            // instead of closing under it.
            _editor = new FontPresetEditorWindow(new FontPresetEditorViewModel(_store), PrimaryInput.Candidates) { Owner = this };
            _editor.ShowDialog();
            if (!_ending) _viewModel.ReloadPresets();
        }
        catch (System.Exception exception)
        {
            if (!_ending) MessageBox.Show(this, exception.Message, "预设管理未打开", MessageBoxButton.OK, MessageBoxImage.Warning);
            Debug.WriteLine(exception);
        }
        finally
        {
            // If the session ended while the editor was open, EndSession skipped Close, so the
            // window closes here.
            _editor = null;
            if (_ending) Close();
        }
    }
    internal void EndSession(string reason)
    {
        if (_ending) return;
        _ending = true;
        _viewModel.EndSession();
        // Close is deferred while the preset editor is open; ManagePresets closes the window once
        // that dialog returns.
        if (_editor is not null) _editor.SetSessionEnded(reason); else Close();
    }
    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(FontManagerViewModel.Candidates)) UpdateFontCandidates();
        // A bumped TargetResetVersion discards any uncommitted text in both inputs.
        if (args.PropertyName == nameof(FontManagerViewModel.TargetResetVersion))
        {
            PrimaryInput.CancelInput();
            BigFontInput.CancelInput();
        }
        // BeginInvoke runs Close after this handler returns; IsBusy is false by then, so OnClosing
        // lets it through.
        if (_closeAfterCancel && args.PropertyName == nameof(FontManagerViewModel.IsBusy) && !_viewModel.IsBusy) Dispatcher.BeginInvoke(Close);
    }
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        // Once the session is ending, the window closes even while busy.
        if (_viewModel.IsBusy && !_ending) { args.Cancel = true; _closeAfterCancel = true; _viewModel.Cancel(); }
    }
    private void OnClosed(object? sender, System.EventArgs args)
    {
        Loaded -= OnLoaded;
        // Unsubscribed so later view-model changes no longer reach the closed window.
        _viewModel.PropertyChanged -= ModelChanged;
    }
    protected override void OnKeyDown(KeyEventArgs args)
    {
        base.OnKeyDown(args);
        // Children get Escape first; the window closes only if nothing handled it.
        if (args.Key == Key.Escape && !args.Handled) { args.Handled = true; Close(); }
    }
}
