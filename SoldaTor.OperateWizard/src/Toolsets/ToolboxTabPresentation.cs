/*
 * Works out how one page tab in the toolbox navigation bar is drawn at a given bar width. It
 * decides whether the icon and text are shown, what the text is and where it wraps, how wide the
 * text area is, how icon and text are arranged, and the minimum height. A page's display mode and
 * icon placement override the user-wide values unless they are Inherit. Width is counted in
 * 14-unit character slots, and a bar with room for only one slot switches to a compact
 * single-character label.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Controls;

namespace SoldaTor.OperateWizard.Toolsets;

public sealed class ToolboxTabPresentation
{
    public string Text { get; private set; } = "";
    private ToolboxTabPresentation() { }
    public bool ShowText { get; private set; }
    public bool ShowIcon { get; private set; }
    public double TextWidth { get; private set; }
    public Orientation Orientation { get; private set; }
    public double MinimumHeight { get; private set; }
    public bool IsCompact { get; private set; }

    public static ToolboxTabPresentation Create(ToolboxUserState settings, ToolboxPageState page, double width)
    {
        var displayMode = page.DisplayMode == ToolboxTabDisplayMode.Inherit ? settings.DisplayMode : page.DisplayMode;
        var iconPlacement = page.IconPlacement == ToolboxIconPlacement.Inherit ? settings.IconPlacement : page.IconPlacement;
        var supportsIcon = CadCraftIcon.Supports(page.IconId);
        // Subtracts 18 of padding and counts 14-unit slots, with widths below 36 treated as 36.
        // Width 84 gives (84-18)/14 = 4.7, floored to 4. Width 45 gives 1.9, floored to 1, which
        // is compact. Any width below 46 is compact.
        var unitWidth = Math.Max(1, (int)Math.Floor((Math.Max(36, width) - 18) / 14));
        var compact = unitWidth == 1;
        // An icon needs a supported IconId. Icon mode always shows it. Otherwise, compact tabs
        // follow CompactUsesIcon and wide tabs show it only in IconAndText mode.
        var showIcon = supportsIcon && (displayMode == ToolboxTabDisplayMode.Icon
            || (compact ? settings.CompactUsesIcon : displayMode == ToolboxTabDisplayMode.IconAndText));
        // Text appears whenever no icon does, so a tab is never left empty. In compact mode with
        // an icon, the text is dropped.
        var showText = !showIcon || (!compact && displayMode == ToolboxTabDisplayMode.IconAndText);
        // An icon placed beside the text takes space from the text, so 42 is subtracted instead of
        // 18. At width 84 this gives (84-42)/14 = 3 slots rather than 4.
        var textUnits = !compact && showIcon && iconPlacement == ToolboxIconPlacement.Beside
            ? Math.Max(1, (int)Math.Floor((width - 42) / 14))
            : unitWidth;
        return new ToolboxTabPresentation
        {
            IsCompact = compact,
            ShowIcon = showIcon,
            ShowText = showText,
            Text = compact
                ? FirstTextElement(string.IsNullOrWhiteSpace(page.CompactLabel) ? page.Title : page.CompactLabel)
                : WrapAtCharacterLimit(page.Title, page.MaxCharactersPerLine),
            TextWidth = 14 * Math.Min(textUnits, page.MaxCharactersPerLine == 0 ? textUnits : page.MaxCharactersPerLine),
            Orientation = iconPlacement == ToolboxIconPlacement.Above ? Orientation.Vertical : Orientation.Horizontal,
            MinimumHeight = page.MinimumHeight ?? settings.DefaultTabMinimumHeight
        };
    }

    /// <summary>
    /// Takes the first text element of the trimmed label, so a surrogate pair or combining sequence
    /// stays whole. A blank label falls back to a fixed one-character placeholder.
    /// </summary>
    private static string FirstTextElement(string text)
        => string.IsNullOrWhiteSpace(text) ? "页" : StringInfo.GetNextTextElement(text.Trim());

    /// <summary>
    /// Counts text elements and inserts a line break once limit elements sit on the current line;
    /// existing CR, LF or CRLF elements reset the count. With limit 3, "ABCDE" becomes "ABC\nDE". A
    /// limit of 0 or less returns the text unchanged.
    /// </summary>
    private static string WrapAtCharacterLimit(string text, int limit)
    {
        if (limit <= 0)
            return text;
        var output = new StringBuilder();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        int count = 0;
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            if (element is "\r" or "\n" or "\r\n")
                count = 0;
            else
            {
                if (count == limit)
                {
                    output.Append('\n');
                    count = 0;
                }
                count++;
            }
            output.Append(element);
        }
        return output.ToString();
    }
}
