/*
 * Resolves displayed text colors against the preview background and supplies an inert command bar
 * for the drawing control. DisplayRgb works on 24-bit values and chooses between the source color,
 * the configured foreground and a contrasting color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace DwgPreview.AlbeDor;

internal static class PreviewTextColors {
    /// <summary>
    /// Resolves the displayed text color from its source color and the preview
    /// background without changing the AlbeDor document.
    /// </summary>
    internal static uint DisplayRgb(uint rgb, PreviewOptions options,
        CadDisplayColor source = default, bool ink = true) {
        // Alpha is dropped so comparisons are on RGB alone.
        rgb &= 0xFFFFFF;
        uint background = PreviewOptions.ColorValue(options.Background);
        // light is the contrasting color for this background and the fallback whenever text must
        // stand out.
        uint light = PreviewColorRules.Foreground(background);
        // Background-colored source text shows as light whether rgb still holds the source value
        // or was already resolved.
        if (source.Kind == CadColorKind.ByBackground &&
            (rgb == (source.Argb & 0xFFFFFF) || rgb == light))
            return light;
        // An explicit color reaching here unchanged is kept, even if it equals the background.
        if (source.Kind == CadColorKind.Explicit &&
            rgb == (source.Argb & 0xFFFFFF))
            return rgb;
        // Non-ink colors, and ink that differs from the background, pass through.
        if (!ink || rgb != background)
            return rgb;
        uint configured = PreviewOptions.ColorValue(options.Foreground);
        // Ink matching the background takes the configured foreground; e.g. on black with a black
        // foreground option, light is used instead.
        return configured == background ? light : configured;
    }
}

/// <summary>Inert command bar required by the drawing control.</summary>
internal sealed class PreviewCommandBar : AlbeDor.Runtime.ICommandControl {
    /// <summary>
    /// Event hooks are ignored, so no keyboard input reaches a command center through this bar.
    /// </summary>
    public void AttachInputEvent(System.Action<AlbeDor.Runtime.KeyEventRuntime> down,
        System.Action<AlbeDor.Runtime.KeyEventRuntime> up,
        System.Action<AlbeDor.Runtime.ICommandControl, System.EventArgs> got,
        System.Action<AlbeDor.Runtime.ICommandControl, System.EventArgs> lost) { }
    public void DetachInputEvent(System.Action<AlbeDor.Runtime.KeyEventRuntime> down,
        System.Action<AlbeDor.Runtime.KeyEventRuntime> up,
        System.Action<AlbeDor.Runtime.ICommandControl, System.EventArgs> got,
        System.Action<AlbeDor.Runtime.ICommandControl, System.EventArgs> lost) { }
    public void SetHostCommandCenter(AlbeDor.Runtime.CommandCenter center) { }
    public string GetInputText() => "";
    public void SetInputText(string text) { }
    public void WriteInfo(string info) { }
    public string GetAllInfos() => "";
    public void Prompt(string prompt) { }
    public void Prompt(string old, string prompt, System.Collections.Generic.List<string> steps) { }
    public void DeletePrompt() { }
    public string GetPrompt() => "";
    public void SetAllCommonds(System.Collections.Generic.List<string> commands) { }
    public void SetAlternateCommandState(bool enabled) { }
    public void EnabledControl(bool enabled) { }
    public void AddHistoryCmd(string command) { }
    public void SetCurMethod(AlbeDor.Runtime.LcCreateMethod method) { }
    public void SetCurStep(AlbeDor.Runtime.LcCreateStep step) { }
    public void SetCommandBarFocus() { }
    public bool GetTxtInputFocused() => false;
    /// <summary>
    /// A new empty list is returned on each call.
    /// </summary>
    public System.Collections.Generic.List<string> GetCmdHistory() => new();
}
