using System.Collections.ObjectModel;
using Autodesk.AutoCAD.ApplicationServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.CAD.Kit.Models;
using SoldaTor.CAD.Kit.Utils;

namespace SoldaTor.CAD.Kit.ViewModels;

/// <summary>
/// Viewport bookmarks of one drawing: named views saved in the drawing's view table, restored on
/// demand.
/// </summary>
public partial class ViewportNavigationViewModel : ObservableObject
{
    private readonly Document _document;

    public ViewportNavigationViewModel(Document document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        Refresh();
    }

    /// <summary>Names of the bookmarks saved in the drawing.</summary>
    public ObservableCollection<string> Bookmarks { get; } = new();

    [ObservableProperty] private string _bookmarkName = string.Empty;

    [ObservableProperty] private string? _selectedBookmark;

    /// <summary>Saves the current view under BookmarkName (or the time, when blank), replacing one of that name.</summary>
    [RelayCommand]
    private void SaveBookmark()
    {
        var name = string.IsNullOrWhiteSpace(BookmarkName)
            ? new ViewportState().DisplayName
            : BookmarkName.Trim();
        using (_document.LockDocument())
        {
            ViewNavigationHelper.SaveManualView(_document, name);
        }
        Refresh();
        SelectedBookmark = name;
    }

    /// <summary>Makes the bookmark's view current.</summary>
    [RelayCommand]
    private void RestoreBookmark(string? name)
    {
        name ??= SelectedBookmark;
        if (string.IsNullOrEmpty(name)) return;
        using (_document.LockDocument())
        {
            ViewNavigationHelper.RestoreManualView(_document, name);
        }
    }

    [RelayCommand]
    private void DeleteBookmark(string? name)
    {
        name ??= SelectedBookmark;
        if (string.IsNullOrEmpty(name)) return;
        using (_document.LockDocument())
        {
            ViewNavigationHelper.DeleteManualView(_document, name);
        }
        Refresh();
    }

    private void Refresh()
    {
        Bookmarks.Clear();
        foreach (var name in ViewNavigationHelper.GetSavedManualViews(_document.Database))
        {
            Bookmarks.Add(name);
        }
    }
}
