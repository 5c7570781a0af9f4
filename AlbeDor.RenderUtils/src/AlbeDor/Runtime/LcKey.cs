namespace AlbeDor.Runtime;

/// <summary>
/// Key codes of KeyEventRuntime.KeyCode: the host's virtual key codes, with letters also as their
/// character codes (upper case 65-90, lower case 97-122).
/// </summary>
public enum LcKey
{
    Tab = 9,
    Enter = 13,
    Control = 17,
    Alt = 18,
    Escape = 27,
    Space = 32,
    /// <summary>
    /// The space bar as the 3D view's key (a double press resets the camera).
    /// </summary>
    VSpace = Space,
    A = 65,
    Z = 90,
    a = 97,
    z = 122,
    OemComma = 188,
}
