/*
 * Shows the line type management window as a modal dialog for the editor's document, with the
 * dialog placed between StartAction and EndAction.
 */
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using System;

namespace AlbeDor.Drawing.Actions.Layer
{
    public class LineTypeManageAction : ViewPortRtAction
    {
        /// <summary>
        /// Taken from the runtime document at construction and passed to the window.
        /// </summary>
        public LcDocument lcDocument;
        public LineTypeManageAction(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docRt.Document;
        }

        public async void ExecCreate(string[] args)
        {
            currExcuteName = "LineTypeManage";
            StartAction();
            var inputer = new PointInputer(docEditor);
            var selectInputer = new ElementSetInputer(docEditor);
            Int64 createId = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            // The window is created by name, and the cast yields null if the created window does
            // not implement ILineTypeManageWindow.
            ILineTypeManageWindow lineTypeManage = AppRuntime.UISystem.CreateWindow("LineTypeManageWindow", lcDocument) as ILineTypeManageWindow;
            var result = AppRuntime.UISystem.ShowDialog(lineTypeManage, null);
            // Runs only after the modal dialog returns.
            EndAction();
        }
    }
}
