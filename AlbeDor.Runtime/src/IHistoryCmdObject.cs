/*
 * Same shape as the command info list: screen placement, a valid command list, Up and Down
 * stepping, an execute callback and a current command getter.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IHistoryCmdObject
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
