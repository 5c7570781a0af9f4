namespace SoldaTor.Client.Services;

/// <summary>The colour theme; stored as <c>UserSettings.ThemeMode</c>: 0 light, 1 dark, 2 follow the system.</summary>
public enum ThemeMode
{
    Light = 0,
    Dark = 1,
    FollowSystem = 2
}
