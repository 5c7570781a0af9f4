/*
 * Pastes the clipboard contents as a new block reference at a point the user picks. ExecCreate
 * sets the viewport's Pasting status and awaits the paste and a point input. PasteBlock then
 * gathers every pasting element into a freshly named block and inserts a reference moved to the
 * picked point. While Pasting is set, DrawTrans offsets the preview by the pointer and DrawCache
 * draws each pasting element through its own element action.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class PasteBlockAction : ViewPortRtAction, ITransformDrawer
    {
        public LcDocument doc;
        public DocumentAction docAction;
        /// <summary>
        /// Set to true once the paste has filled the pasting elements; nothing here resets it.
        /// </summary>
        public bool NeedUpdateCache { get; set; }

        private PointInputer pointInputer;
        public PasteBlockAction(IDocumentEditor docEditor) : base(docEditor)
        {
            docAction = docEditor.DocRt.Action;
            doc = docEditor.DocRt.Document;
        }

        public async void ExecCreate(string[] args)
        {
            currExcuteName = "PasteBlock";
            // The overridden StartAction adds the Pasting status, which DrawTrans checks before
            // moving the preview.
            this.StartAction();

            await docAction.Paste();
            NeedUpdateCache = true;
            pointInputer = new PointInputer(this.docEditor);
            InputResult result = await pointInputer.Execute("", false);
            // A cancel, a null result or a result without a point each end the action without
            // creating a block.
            if (pointInputer.isCancelled)
            {
                EndAction();
                return;
            }
            if (result == null)
            {
                EndAction();
                return;
            }
            if (result.ValueX != null)
            {
                try
                {
                    PasteBlock((Vector2)result.ValueX);
                    EndAction();
                }
                catch (System.Exception e)
                {
                    // If building the block throws, the action is rolled back instead of ended.
                    this.RollBack();
                }
            }
            else
            {
                EndAction();
            }

        }

        private void PasteBlock(Vector2 pickedPoint)
        {
            var activeViewport = vportRt;
            LcBlock block = this.docRt.Document.CreateObject<LcBlock>();
            // A new GUID gives each pasted block a name that does not clash with existing block
            // names.
            block.Name = System.Guid.NewGuid().ToString();
            var basePoint = pickedPoint.Clone();
            foreach (var ele in this.docRt.Action.PastingElements)
            {
                block.InsertElement(ele);
            }
            // With the base point at the origin, element coordinates stay as pasted, and
            // translating the reference by a picked point such as (100, 50) shifts the whole copy
            // by that amount, matching the preview offset from DrawTrans.
            block.BasePoint = Vector2.Zero;
            this.docRt.Document.Blocks.Add(block);
            LcBlockRef blockRef = doc.CreateObject<LcBlockRef>(block);
            blockRef.Translate(basePoint.X, basePoint.Y);

            activeViewport.ActiveElementSet.InsertElement(blockRef);
            foreach (var ele in this.docRt.Action.PastingElements)
            {
                // Elements are notified only after all of them are in the block and the reference
                // is in the active element set.
                ele.OnBatchInsertAfter();
            }
        }

        public override void StartAction()
        {
            base.StartAction();
            vportRt.SetStatus(ViewportStatus.Pasting);
        }

        public override void EndAction()
        {
            if (CheckStatus(ViewportStatus.Pasting))
            {
                vportRt.RemoveStatus(ViewportStatus.Pasting);
            }
            base.EndAction();
        }


        /// <summary>
        /// While pasting, the preview is moved by the pointer as PasteBlock moves the reference by
        /// the picked point, so the copy's base point follows the pointer; otherwise an identity
        /// transform is returned.
        /// </summary>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            if (!vportRt.CheckStatus(ViewportStatus.Pasting))
            {
                return new Matrix3();
            }

            Vector2 movedPoint = this.PointerMovedWorldPosition;
            return new Matrix3().Translate(movedPoint.X, movedPoint.Y);
        }

        public void DrawCache(LcCanvas2d canvas)
        {
            // Elements are drawn with a zero offset because the pointer offset is applied through
            // DrawTrans.
            Vector2 movedPoint = new Vector2();
            foreach (var ele in this.docRt.Action.PastingElements)
            {
                var elementAction = ele.RtAction as ElementAction;
                elementAction.SetViewport(vportRt);
                elementAction.Draw(canvas, ele, movedPoint);
            }
        }
    }
}
