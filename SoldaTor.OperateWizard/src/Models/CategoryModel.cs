/*
 * Holds a category's groups and main tasks, plus a lazily built, case-insensitive lookup from
 * command id to button over the groups' buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoldaTor.OperateWizard.Models;

public sealed class CategoryModel
{
    public string CategoryId { get; internal set; } = string.Empty;
    public string FirstControl { get; set; } = string.Empty;
    public string SecondControl { get; set; } = string.Empty;
    public ObservableCollection<GroupModel> Groups { get; } = new ObservableCollection<GroupModel>();
    public ObservableCollection<ButtonModel> MainTasks { get; } = new ObservableCollection<ButtonModel>();

    private IReadOnlyDictionary<string, ButtonModel>? _commandsById;

    /// <summary>
    /// Built once on first read and then cached. Separators are skipped, MainTasks is not included,
    /// and for duplicate ids the first button wins. Later edits to Groups are not seen until
    /// InvalidateCommandIndex clears the cache.
    /// </summary>
    public IReadOnlyDictionary<string, ButtonModel> CommandsById =>
        _commandsById ??= Groups.SelectMany(group => group.Buttons)
            .Where(button => !button.IsSeparator)
            .GroupBy(button => button.CommandId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

    internal void InvalidateCommandIndex()
    {
        _commandsById = null;
    }
}
