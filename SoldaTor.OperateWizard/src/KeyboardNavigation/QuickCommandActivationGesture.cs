using System.Windows.Input;

namespace SoldaTor.OperateWizard.KeyboardNavigation;

/// <summary>
/// The key combination that calls up the quick-command panel, such as "Ctrl+Alt+Space". It needs
/// Ctrl, Alt or Win and one key that is not itself a modifier.
/// </summary>
public sealed class QuickCommandActivationGesture
{
    private QuickCommandActivationGesture(Key key, ModifierKeys modifiers)
    {
        Key = key;
        Modifiers = modifiers;
        DisplayText = string.Join("+", ModifierNames(modifiers).Concat(new[] { KeyName(key) }));
    }

    public Key Key { get; }

    public ModifierKeys Modifiers { get; }

    /// <summary>Modifiers in the order Ctrl, Alt, Shift, Win, then the key, joined by "+".</summary>
    public string DisplayText { get; }

    public static bool TryCreate(Key key, ModifierKeys modifiers, out QuickCommandActivationGesture? gesture, out string error)
    {
        gesture = null;
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System)
        {
            error = "请在修饰键之外再按一个键。";
            return false;
        }

        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0)
        {
            error = "唤起快捷键须包含 Ctrl、Alt 或 Win。";
            return false;
        }

        gesture = new QuickCommandActivationGesture(key, modifiers);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Reads text such as "Ctrl+Alt+Space" or "ctrl + o"; modifier and key names ignore case and
    /// a single digit names the top-row digit key.
    /// </summary>
    public static bool TryCreate(string? text, out QuickCommandActivationGesture? gesture, out string error)
    {
        gesture = null;
        var parts = (text ?? string.Empty).Split('+').Select(part => part.Trim()).ToList();
        if (parts.Count < 2 || parts.Any(part => part.Length == 0))
        {
            error = "快捷键格式无效，请使用如 Ctrl+Alt+Space 的组合。";
            return false;
        }

        var modifiers = ModifierKeys.None;
        foreach (var part in parts.Take(parts.Count - 1))
        {
            switch (part.ToUpperInvariant())
            {
                case "CTRL":
                case "CONTROL":
                    modifiers |= ModifierKeys.Control;
                    break;
                case "ALT":
                    modifiers |= ModifierKeys.Alt;
                    break;
                case "SHIFT":
                    modifiers |= ModifierKeys.Shift;
                    break;
                case "WIN":
                case "WINDOWS":
                    modifiers |= ModifierKeys.Windows;
                    break;
                default:
                    error = "无法识别修饰键“" + part + "”。";
                    return false;
            }
        }

        var keyText = parts[parts.Count - 1];
        Key key;
        if (keyText.Length == 1 && char.IsDigit(keyText[0]))
        {
            key = Key.D0 + (keyText[0] - '0');
        }
        else if (!Enum.TryParse(keyText, true, out key) || int.TryParse(keyText, out _))
        {
            error = "无法识别按键“" + keyText + "”。";
            return false;
        }

        return TryCreate(key, modifiers, out gesture, out error);
    }

    private static IEnumerable<string> ModifierNames(ModifierKeys modifiers)
    {
        if ((modifiers & ModifierKeys.Control) != 0) yield return "Ctrl";
        if ((modifiers & ModifierKeys.Alt) != 0) yield return "Alt";
        if ((modifiers & ModifierKeys.Shift) != 0) yield return "Shift";
        if ((modifiers & ModifierKeys.Windows) != 0) yield return "Win";
    }

    private static string KeyName(Key key) => key is >= Key.D0 and <= Key.D9
        ? ((char)('0' + (key - Key.D0))).ToString()
        : key.ToString();
}
