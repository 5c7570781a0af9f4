/*
 * Drawing editor control contract covering position display, on-screen input boxes and tips, the
 * floating command control and the command bar.
 */
using System.ComponentModel;
using ThreeJs4Net;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public interface IDrawingEditControl : IDocumentEidtorControl, IViewportControl, IGLControl
    {
        void ShowPosition(string point);
        /// <summary>
        /// Returns the boxes it creates; that array is what RemoveInputControls takes to remove
        /// them.
        /// </summary>
        IInputTextBox[] AddInputControls(int inputTextBoxNum);
        void RemoveInputControls(IInputTextBox[] inputTextBoxes);
        void AddInputTipLabel(string labelText);
        void RemoveInputTipLabel();
        double GetInputTipLabelWidth();
        IFloatCmdCtrl FloatCmdCtrl { get; set; }
        ICommandControl GetCommandBar();
        void SetGlControlFocus();
        IContainer ShowContainer { get; }
        void CloseRelated3dForm(bool close3dWin = false);
        void SendCommand(string cmdString);
    }
}
