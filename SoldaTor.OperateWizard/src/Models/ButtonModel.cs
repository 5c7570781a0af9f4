/*
 * View-model for one command button. The constructor fixes the command's identity and display
 * text. Alias, shortcut, favorite and recent flags are observable and raise change notifications
 * for the derived display strings that read them. SearchKey is filled in by the search index, and
 * separators are built only through CreateSeparator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.OperateWizard.Models;

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public partial class ButtonModel : ObservableObject
{
    /// <summary>
    /// Assigned by the search index's Build; stays empty for separators and for buttons never
    /// indexed.
    /// </summary>
    public string SearchKey { get; internal set; } = string.Empty;

    public ButtonModel(string commandId, string commandPrefix, string commandName, string commandNote, int originalOrder)
    {
        CommandId = commandId;
        // Adds the prefix unless the id already starts with it, ignoring case: prefix "AB_" turns
        // "Line" into "AB_Line" but keeps "ab_Line" unchanged.
        CmdGlobalName = commandId.StartsWith(commandPrefix, StringComparison.OrdinalIgnoreCase) ? commandId : commandPrefix + commandId;
        CmdChsName = commandName;
        CmdNote = commandNote;
        OriginalOrder = originalOrder;
    }

    public string CommandId { get; }
    public string CmdGlobalName { get; }
    public string CmdChsName { get; }
    public string CmdNote { get; }
    public string? ImageSource { get; set; }
    public int OriginalOrder { get; }
    public bool IsSeparator { get; private set; }

    public string CmdChsNameWithShortcut
    {
        get
        {
            List<string> tokens = new List<string>();
            if (!string.IsNullOrWhiteSpace(Alias)) tokens.Add(Alias!);
            if (!string.IsNullOrWhiteSpace(Shortcut)) tokens.Add(Shortcut!);
            // With alias "L" and shortcut "Ctrl+L" this yields the name followed by " (L,
            // Ctrl+L)"; with neither, just the name.
            return tokens.Count == 0 ? CmdChsName : CmdChsName + " (" + string.Join(", ", tokens) + ")";
        }
    }

    public string FavoriteMenuText => IsFavorite ? "移出快捷入口" : "添加到快捷入口";

    public string ToolTipText
    {
        get
        {
            List<string> lines = new List<string> { CmdChsName, CommandId };
            if (!string.IsNullOrWhiteSpace(CmdNote)) lines.Add(CmdNote);
            if (!string.IsNullOrWhiteSpace(Alias)) lines.Add("别名：" + Alias);
            if (!string.IsNullOrWhiteSpace(Shortcut)) lines.Add("快捷键：" + Shortcut);
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// ImageSource has a plain setter that raises no notification, so callers use this after
    /// changing it.
    /// </summary>
    public void RefreshImageSource() => OnPropertyChanged(nameof(ImageSource));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CmdChsNameWithShortcut))]
    [NotifyPropertyChangedFor(nameof(ToolTipText))]
    private string? _alias;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CmdChsNameWithShortcut))]
    [NotifyPropertyChangedFor(nameof(ToolTipText))]
    private string? _shortcut;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FavoriteMenuText))]
    private bool _isFavorite;

    [ObservableProperty]
    private bool _isRecentCommand;

    /// <summary>
    /// Empty id and prefix make CmdGlobalName empty, since every string starts with the empty
    /// prefix.
    /// </summary>
    public static ButtonModel CreateSeparator(int originalOrder) => new ButtonModel(string.Empty, string.Empty, string.Empty, null!, originalOrder)
    {
        IsSeparator = true
    };
}
