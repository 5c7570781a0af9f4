// Stand-in for the engine editor application's command bar (not in this tree, not the product's
// code): it holds the typed text, the prompt, the written lines and the history, and hands each key
// pressed in it to the handlers that the command centre and the waiting inputs attach.
using System;
using System.Collections.Generic;
using AlbeDor.Runtime;

namespace AlbeDorEditorHost;

public sealed class CommandBar : ICommandControl
{
    private Action<KeyEventRuntime>? keyDown;
    private Action<KeyEventRuntime>? keyUp;
    private string inputText = "";
    private string prompt = "";
    private readonly List<string> infos = new();
    private readonly List<string> history = new();

    public void AttachInputEvent(Action<KeyEventRuntime> down, Action<KeyEventRuntime> up,
        Action<ICommandControl, EventArgs> got, Action<ICommandControl, EventArgs> lost)
    {
        keyDown += down;
        keyUp += up;
    }

    public void DetachInputEvent(Action<KeyEventRuntime> down, Action<KeyEventRuntime> up,
        Action<ICommandControl, EventArgs> got, Action<ICommandControl, EventArgs> lost)
    {
        keyDown -= down;
        keyUp -= up;
    }

    /// <summary>A key pressed in the bar: its text stays as typed for the handlers to read.</summary>
    public void PressKey(KeyEventRuntime key)
    {
        keyDown?.Invoke(key);
        keyUp?.Invoke(key);
    }

    public void SetHostCommandCenter(CommandCenter center)
    {
    }

    public string GetInputText() => inputText;

    public void SetInputText(string text) => inputText = text;

    public void WriteInfo(string info) => infos.Add(info);

    public string GetAllInfos() => string.Join(Environment.NewLine, infos);

    public void Prompt(string prompt) => this.prompt = prompt;

    public void Prompt(string old, string prompt, List<string> steps) => this.prompt = old;

    public void DeletePrompt() => prompt = "";

    public string GetPrompt() => prompt;

    public void SetAllCommonds(List<string> commands)
    {
    }

    public void SetAlternateCommandState(bool enabled)
    {
    }

    public void EnabledControl(bool enabled)
    {
    }

    public void AddHistoryCmd(string command) => history.Add(command);

    public void SetCurMethod(LcCreateMethod method)
    {
    }

    public void SetCurStep(LcCreateStep step)
    {
    }

    public void SetCommandBarFocus()
    {
    }

    public bool GetTxtInputFocused() => false;

    public List<string> GetCmdHistory() => history;
}
