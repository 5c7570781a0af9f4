using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.KeyboardNavigation;

/// <summary>
/// Maps position keys to what is on screen: at the root a main-task key runs the main task at that
/// position and a group key enters the group at that position; inside a group a command key runs
/// the command at that position. A group sequence expires after the configured timeout.
/// </summary>
public sealed class OperateWizardPositionMappingSession
{
    private readonly OperateWizardKeyboardNavigationOptions _options;
    private IReadOnlyList<ButtonModel> _mainTasks = Array.Empty<ButtonModel>();
    private IReadOnlyList<GroupModel> _groups = Array.Empty<GroupModel>();
    private DateTime _deadlineUtc;

    public OperateWizardPositionMappingSession(OperateWizardKeyboardNavigationOptions options)
    {
        _options = (options ?? throw new ArgumentNullException(nameof(options))).GetValidated();
    }

    /// <summary>The group a sequence has entered; null at the root.</summary>
    public GroupModel? CurrentGroup { get; private set; }

    public bool HasSequence => CurrentGroup is not null;

    public TimeSpan SequenceTimeout => TimeSpan.FromMilliseconds(_options.SequenceTimeoutMilliseconds);

    /// <summary>
    /// Sets the main tasks and groups the keys refer to; any running sequence is cancelled.
    /// </summary>
    public void SetTargets(IEnumerable<ButtonModel> mainTasks, IEnumerable<GroupModel> groups)
    {
        _mainTasks = mainTasks.Where(button => !button.IsSeparator).ToList();
        _groups = groups.ToList();
        Cancel();
    }

    public PositionKeyAction Handle(string key, DateTime utcNow)
    {
        var normalized = (key ?? string.Empty).Trim().ToUpperInvariant();
        if (CurrentGroup is not null)
        {
            if (utcNow >= _deadlineUtc) return PositionKeyAction.Expired;
            var commandIndex = _options.CommandKeys.IndexOf(normalized);
            var commands = Commands(CurrentGroup);
            if (commandIndex < 0 || commandIndex >= commands.Count) return PositionKeyAction.Invalid;
            var group = CurrentGroup;
            Cancel();
            return PositionKeyAction.ExecuteCommand(commands[commandIndex], group);
        }

        var mainTaskIndex = _options.MainTaskKeys.IndexOf(normalized);
        if (mainTaskIndex >= 0 && mainTaskIndex < _mainTasks.Count)
        {
            return PositionKeyAction.ExecuteCommand(_mainTasks[mainTaskIndex]);
        }

        var groupIndex = _options.GroupKeys.IndexOf(normalized);
        if (groupIndex >= 0 && groupIndex < _groups.Count)
        {
            CurrentGroup = _groups[groupIndex];
            _deadlineUtc = utcNow + SequenceTimeout;
            return PositionKeyAction.EnterGroup(CurrentGroup);
        }

        return PositionKeyAction.None;
    }

    public void Cancel()
    {
        CurrentGroup = null;
        _deadlineUtc = default;
    }

    /// <summary>True when a sequence is running and its time is up at utcNow.</summary>
    public bool Expire(DateTime utcNow) => CurrentGroup is not null && utcNow >= _deadlineUtc;

    public TimeSpan GetRemaining(DateTime utcNow) =>
        CurrentGroup is null ? TimeSpan.Zero : _deadlineUtc - utcNow;

    public string GetMainTaskHint(ButtonModel button) => KeyAt(_options.MainTaskKeys, IndexOf(_mainTasks, button));

    public string GetGroupHint(GroupModel group) => KeyAt(_options.GroupKeys, IndexOf(_groups, group));

    public string GetCommandHint(GroupModel group, ButtonModel button) =>
        IndexOf(_groups, group) < 0 ? string.Empty : KeyAt(_options.CommandKeys, IndexOf(Commands(group), button));

    private static List<ButtonModel> Commands(GroupModel group) => group.Buttons.Where(button => !button.IsSeparator).ToList();

    private static int IndexOf<T>(IReadOnlyList<T> items, T item) where T : class
    {
        for (var index = 0; index < items.Count; index++)
            if (ReferenceEquals(items[index], item)) return index;
        return -1;
    }

    private static string KeyAt(List<string> keys, int index) => index >= 0 && index < keys.Count ? keys[index] : string.Empty;
}
