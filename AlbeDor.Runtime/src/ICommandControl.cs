/*
 * Command bar contract that ties a text input to a CommandCenter. Four input handlers, for key
 * down, key up, focus gained and focus lost, are attached and detached together through paired
 * methods. The bar also holds prompts, info text, the command list, the history and the current
 * creation method and step.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface ICommandControl
    {
        void AttachInputEvent(Action<KeyEventRuntime> onInputKeyDown, Action<KeyEventRuntime> onInputKeyUp, Action<ICommandControl, EventArgs> onInputGotFocus, Action<ICommandControl, EventArgs> onInputLossFocus);
        void DetachInputEvent(Action<KeyEventRuntime> onInputKeyDown, Action<KeyEventRuntime> onInputKeyUp, Action<ICommandControl, EventArgs> onInputGotFocus, Action<ICommandControl, EventArgs> onInputLossFocus);
        void SetHostCommandCenter(CommandCenter commandCenter);
        string GetInputText();
        void SetInputText(string str);
        void WriteInfo(string info);
        string GetAllInfos();
        void Prompt(string prompt);
        /// <summary>
        /// Prompt overload that takes the previous text, a new prompt and a list of step strings.
        /// </summary>
        void Prompt(string oldString, string prompt, List<string> stepStrings);
        void DeletePrompt();
        string GetPrompt();
        void SetAllCommonds(List<string> allCmds);
        void SetAlternateCommandState(bool enabled);
        void EnabledControl(bool enabled);
        void AddHistoryCmd(string cmd);
        void SetCurMethod(LcCreateMethod method);
        void SetCurStep(LcCreateStep step);
        void SetCommandBarFocus();
        bool GetTxtInputFocused();
        List<string> GetCmdHistory();
    }
}
