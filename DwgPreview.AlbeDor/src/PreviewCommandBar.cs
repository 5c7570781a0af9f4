/*
 * Implements ICommandControl with no behaviour. Every method ignores its arguments, and the
 * getters return an empty string, false, or a new empty list, so runtime calls to the command bar
 * have no effect in the preview.
 */
using System.Collections.Generic;
using System;
using AlbeDor.Runtime;

namespace DwgPreview.AlbeDor;

internal sealed class PreviewCommandBar : ICommandControl
{
    public void AttachInputEvent(Action<KeyEventRuntime> down, Action<KeyEventRuntime> up,
        Action<ICommandControl, EventArgs> got, Action<ICommandControl, EventArgs> lost)
    {
    }

    public void DetachInputEvent(Action<KeyEventRuntime> down, Action<KeyEventRuntime> up,
        Action<ICommandControl, EventArgs> got, Action<ICommandControl, EventArgs> lost)
    {
    }

    public void SetHostCommandCenter(CommandCenter center)
    {
    }

    /// <summary>
    /// An empty string means any read of typed input finds nothing to run.
    /// </summary>
    public string GetInputText() => "";

    public void SetInputText(string text)
    {
    }

    public void WriteInfo(string info)
    {
    }

    public string GetAllInfos() => "";

    public void Prompt(string prompt)
    {
    }

    public void Prompt(string old, string prompt, List<string> steps)
    {
    }

    public void DeletePrompt()
    {
    }

    public string GetPrompt() => "";

    public void SetAllCommonds(List<string> commands)
    {
    }

    public void SetAlternateCommandState(bool enabled)
    {
    }

    public void EnabledControl(bool enabled)
    {
    }

    public void AddHistoryCmd(string command)
    {
    }

    public void SetCurMethod(LcCreateMethod method)
    {
    }

    public void SetCurStep(LcCreateStep step)
    {
    }

    public void SetCommandBarFocus()
    {
    }

    /// <summary>
    /// Input focus is always reported as absent.
    /// </summary>
    public bool GetTxtInputFocused() => false;

    /// <summary>
    /// A new list is returned on each call, so a caller that adds to it changes nothing shared.
    /// </summary>
    public List<string> GetCmdHistory() => new();
}
