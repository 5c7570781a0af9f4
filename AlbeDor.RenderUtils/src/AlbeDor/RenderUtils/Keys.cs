namespace AlbeDor.RenderUtils;

/// <summary>
/// Virtual key codes of the arrow keys, compared with KeyEventRuntime.KeyCode.
/// </summary>
internal static class Keys
{
    public const int Left = 37;
    public const int Up = 38;
    public const int Right = 39;
    public const int Down = 40;
}
