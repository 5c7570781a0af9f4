using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.ViewModels;

/// <summary>
/// The quick-command popup: type-ahead over the owner's current category, one submission at a
/// time while a session is open.
/// </summary>
public sealed partial class QuickCommandViewModel : ObservableObject, IDisposable
{
    private readonly OperateWizardViewModel _owner;
    private bool _hostAvailable = true;
    private string? _hostReason;
    private bool _isSubmitting;
    private bool _disposed;

    public QuickCommandViewModel(OperateWizardViewModel owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _owner.QuickCommandDataChanged += OnOwnerDataChanged;
    }

    public ObservableCollection<QuickCommandResult> Results { get; } = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private QuickCommandResult? _selectedItem;

    [ObservableProperty]
    private string? _feedback;

    [ObservableProperty]
    private bool _isSessionActive;

    public void BeginSession()
    {
        if (_disposed) return;
        _isSubmitting = false;
        Feedback = _hostAvailable ? null : _hostReason;
        IsSessionActive = true;
        if (SearchText.Length == 0) Refresh();
        else SearchText = string.Empty;
    }

    public void EndSession()
    {
        IsSessionActive = false;
        _isSubmitting = false;
    }

    public void SetHostAvailability(bool canExecute, string? reason)
    {
        _hostAvailable = canExecute;
        _hostReason = canExecute ? null : reason;
        if (!canExecute) Feedback = reason;
    }

    /// <summary>Moves the selection by delta, stopping at the first and last result.</summary>
    public void MoveSelection(int delta)
    {
        if (Results.Count == 0) return;
        var index = SelectedItem is null ? -1 : Results.IndexOf(SelectedItem);
        index = index < 0 ? 0 : Math.Max(0, Math.Min(Results.Count - 1, index + delta));
        SelectedItem = Results[index];
    }

    /// <summary>
    /// Hands out the selected result once; a further submission waits for CompleteSubmission.
    /// Nothing is handed out while the input method is composing or the host cannot run commands.
    /// </summary>
    public bool TryBeginSubmission(out QuickCommandResult? result, bool isImeComposing)
    {
        result = null;
        if (_disposed || !IsSessionActive || _isSubmitting) return false;
        if (isImeComposing)
        {
            Feedback = "请先完成输入法选词，再执行命令。";
            return false;
        }
        if (!_hostAvailable)
        {
            Feedback = _hostReason ?? "当前 CAD 暂时无法执行命令。";
            return false;
        }
        if (SelectedItem is null)
        {
            Feedback = "没有可执行的命令。";
            return false;
        }

        _isSubmitting = true;
        result = SelectedItem;
        return true;
    }

    public void CompleteSubmission(bool submitted, string? feedback)
    {
        _isSubmitting = false;
        Feedback = feedback;
        if (!submitted) Refresh();
    }

    public void ToggleFavorite(QuickCommandResult result)
    {
        _owner.TryToggleQuickFavorite(result, out var feedback);
        Feedback = feedback;
        Refresh();
    }

    partial void OnSearchTextChanged(string value) => Refresh();

    private void OnOwnerDataChanged(object? sender, EventArgs e)
    {
        if (IsSessionActive) Refresh();
    }

    /// <summary>Reloads the results and keeps the selected command when it is still listed.</summary>
    private void Refresh()
    {
        if (_disposed) return;
        var selectedId = SelectedItem?.CommandId;
        Results.Clear();
        foreach (var result in _owner.QueryQuickCommands(SearchText))
            Results.Add(result);
        SelectedItem = Results.FirstOrDefault(result => string.Equals(result.CommandId, selectedId, StringComparison.OrdinalIgnoreCase))
            ?? Results.FirstOrDefault();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _owner.QuickCommandDataChanged -= OnOwnerDataChanged;
        IsSessionActive = false;
    }
}
