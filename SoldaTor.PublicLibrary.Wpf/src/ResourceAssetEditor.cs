/*
 * Holds the display and command state for one design host's attached file. The constructor derives
 * fixed labels once from the optional representation and the problem and pending flags. It also
 * wraps the caller's attach and remove delegates and their guards in toolkit commands. HostVersion
 * is the only mutable value: each accepted change raises PropertyChanged and is forwarded to the
 * changed callback. The owner calls NotifyState whenever the state read by the guards changes, so
 * that bound buttons query them again.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// Editor state for the file attached to a resource for one design host.
/// </summary>
public sealed class ResourceAssetEditor : ObservableObject
{
    /// <summary>
    /// Backing value for HostVersion; starts as an empty string when there is no representation or
    /// its version is null.
    /// </summary>
    private string _version;
    /// <summary>
    /// Receives each HostVersion value that differs from the previous one.
    /// </summary>
    private readonly Action<string> _changed;

    public ResourceAssetEditor(
        string host,
        ResourceRepresentation? representation,
        string summary,
        Func<Task> attach,
        Action remove,
        Func<bool> canAttach,
        Func<bool> canRemove,
        Action<string> changed,
        bool hasProblems = false,
        bool isPending = false)
    {
        Host = host;
        HasRepresentation = representation is not null;
        Summary = summary;
        // With hasProblems set, the fixed re-select message replaces the summary. With only
        // isPending set, the summary is kept but HasNotice is still true.
        StatusText = hasProblems ? "文件不可用，请重新选择。" : summary;
        HasNotice = hasProblems || isPending;
        FileName = representation?.FileName ?? "尚未添加文件";
        _version = representation?.HostVersion ?? string.Empty;
        _changed = changed;
        // Empty when there is no representation or it has zero parameters; with 3 parameters the
        // text embeds the count 3.
        ParameterSummary = representation is null || representation.Parameters.Count == 0
            ? string.Empty
            : $"文件附带 {representation.Parameters.Count} 项参数；更换文件时保留。";
        // WPF checks canAttach and canRemove again only when the commands raise CanExecuteChanged,
        // which NotifyState triggers.
        AttachCommand = new AsyncRelayCommand(attach, canAttach);
        RemoveCommand = new RelayCommand(remove, canRemove);
    }

    public string Host { get; }

    /// <summary>
    /// Matching is exact, so "revit" becomes "Revit" while "Revit" or "Cad" pass through unchanged.
    /// </summary>
    public string HostLabel => Host switch
    {
        "cad" => "CAD",
        "revit" => "Revit",
        "rhino" => "Rhino",
        _ => Host
    };

    public string FileName { get; }

    public string AttachLabel => HasRepresentation ? "更换文件" : "添加文件";

    public bool HasRepresentation { get; }

    public string Summary { get; }

    public string StatusText { get; }

    public bool HasNotice { get; }

    public string ParameterSummary { get; }

    public string HostVersion
    {
        get => _version;
        set
        {
            // SetProperty returns false for an equal value, so assigning the same version raises
            // no notification and skips the callback.
            if (SetProperty(ref _version, value))
            {
                _changed(value);
            }
        }
    }

    public IAsyncRelayCommand AttachCommand { get; }

    public IRelayCommand RemoveCommand { get; }

    /// <summary>
    /// Call after anything the canAttach or canRemove guards depend on has changed.
    /// </summary>
    internal void NotifyState()
    {
        AttachCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
    }
}
