/*
 * One row in the upload queue, which is included either because the user selected it or because a
 * requirement set from outside forces it. User toggles fire the supplied callback, while Require
 * only raises property notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.Client.ViewModels;

/// <summary>Model row in the resource-id scoped upload queue.</summary>
public sealed class PublicLibraryUploadItem : ObservableObject
{
    private readonly Action _changed;
    private bool _selected;
    private bool _required;
    private string _requirement = string.Empty;

    public PublicLibraryUploadItem(
        ResourceRecord record, string details, Action changed)
    {
        Record = record;
        Details = details;
        _changed = changed;
    }

    public ResourceRecord Record { get; }
    /// <summary>
    /// Yields kind and id joined by a slash, for example node/42.
    /// </summary>
    public string Key => Record.Key.Kind + "/" + Record.Key.Id;
    public string Label => (Record.Resource.Code + " " + Record.Resource.Name).Trim();
    public string KindLabel => Record.Key.Kind switch
    {
        "node" => "节点",
        "edge" => "收边",
        _ => "板材",
    };
    public string Details { get; }
    public bool IsExplicitlySelected => _selected;
    public bool CanToggle => !_required;
    public string Requirement => _requirement;
    public bool IsIncluded
    {
        get => _selected || _required;
        set
        {
            // While required, writes are ignored. The callback fires only when the explicit
            // selection actually changes.
            if (!_required && SetProperty(ref _selected, value))
                _changed();
        }
    }

    /// <summary>
    /// The explicit selection is left untouched, so clearing a requirement brings back whatever the
    /// user had chosen before.
    /// </summary>
    public void Require(bool value, string text)
    {
        _required = value;
        _requirement = text;
        OnPropertyChanged(nameof(IsIncluded));
        OnPropertyChanged(nameof(CanToggle));
        OnPropertyChanged(nameof(Requirement));
    }
}
