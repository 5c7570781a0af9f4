/*
 * Floating command input contract: it raises key and text events, exposes its text box and command
 * associate items, and is positioned at a 2D point.
 */
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Runtime
{
    public interface IFloatCmdCtrl
    {
        event Action<KeyEventRuntime> KeyDown;

        event Action<KeyEventRuntime> KeyPress;

        event Action<string> TextChange;
        void SetHostCommandCenter(CommandCenter commandCenter);
        string GetTextBoxText();
        void SetTextBoxText(string text);
        string[] GetCommandAssociateItems();
        string GetCurrCmd();
        void SetLocation(Vector2 point);
        void SetTxtInputFocused();
        bool GetTxtInputFocused();
        /// <summary>
        /// Input visibility and associate-list visibility are set separately.
        /// </summary>
        void SetTxtInputVisible(bool visible);
        bool GetTxtInputVisible();
        void SetCommandAssociateVisible(bool visible);
    }
}
