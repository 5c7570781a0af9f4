/*
 * Command list popup: SetValidCommonds fills it, Up and Down step through it, GetCurrentCmd reads
 * the current entry, and AttachExecuteAction receives a string callback.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface ICommandInfoObject
    {
        bool IsShow { get; set; }
        void Show(int scrLeft, int scrTop);
        void Hide();
        void SetPosition(int scrLeft, int scrTop);
        void SetValidCommonds(List<string> cmds);

        void Up();
        void Down();
        void AttachExecuteAction(Action<string> action);
        string GetCurrentCmd();
    }
}
