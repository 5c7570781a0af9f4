using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.CAD.Kit.ViewModels;

/// <summary>
/// One command row of the shortcut settings: the command, its group, and the shortcut and alias
/// the user gives it.
/// </summary>
public partial class ShortcutItemViewModel : ObservableObject
{
    [ObservableProperty] private string _commandName = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _groupName = string.Empty;
    [ObservableProperty] private string _shortcut = string.Empty;
    [ObservableProperty] private string _alias = string.Empty;
}
