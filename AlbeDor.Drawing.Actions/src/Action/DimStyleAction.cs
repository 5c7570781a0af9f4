/*
 * Shows the dimension-style dialog as one action: the constructor keeps the editor's document and
 * active viewport, and ExecCreate shows the dialog between StartAction and EndAction.
 */
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using netDxf;
using netDxf.Tables;
using ThreeJs4Net;


namespace AlbeDor.Drawing.Actions.Action
{
    public class DimStyleAction: ViewPortRtAction
    {
        public LcDocument lcDocument;
        public ViewportRuntime vportRt;
        public DimStyleAction(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docRt.Document;
            // docEditor must be a DrawingEditRuntime.
            vportRt = (docEditor as DrawingEditRuntime).ActiveViewportRt;
        }

        public async void ExecCreate(string[] args)
        {
            currExcuteName = "DimStyle";
            StartAction();
            // The action itself is handed to the window.
            IDimStyleWindow dlg = (IDimStyleWindow)AppRuntime.UISystem.CreateWindow("DimStyleForm", this);
            AppRuntime.UISystem.ShowDialog(dlg, null);
            // Runs once ShowDialog returns.
            EndAction();
        }
    }
}
