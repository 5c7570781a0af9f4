/*
 * Copy-with-base-point command. It needs a non-empty selection, asks the user for a base point,
 * and hands that point to DocumentAction.CopyBase on the current selection.
 */
using AlbeDor.Core;
using AlbeDor.Runtime;
using AlbeDor.Drawing;
using System;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Drawing.Actions;

namespace AlbeDor.Drawing.Actions
{
    public class CopyBaseAction : ViewPortRtAction
    {
        public LcDocument doc;
        public DocumentAction docAction;
        public CopyBaseAction(IDocumentEditor docEditor) : base(docEditor)
        {
            doc = docEditor.DocRt.Document;
            docAction = docEditor.DocRt.Action;
            doc = this.docRt.Document;
        }

        public async void ExecCreate(string[] args)
        {
            // Returns before StartAction, so no action is opened when nothing is selected.
            if (docAction.SelectedElements == null || docAction.SelectedElements.Count == 0)
            {
                return;
            }
            currExcuteName = "CopyBase";
            StartAction();
            var locationResult = await new PointInputer(docEditor).Execute("指定基点");
            // A cancelled or empty point input still calls EndAction, so every path after
            // StartAction closes the action.
            if (locationResult.IsCancelled || locationResult.ValueX == null)
            {
                EndAction();
                return;
            }
            // ValueX is checked for null above, so this cast only sees a value.
            var basePoint = (Vector2)locationResult.ValueX;
            docAction.CopyBase(basePoint);
            EndAction();
        }
    }
}
