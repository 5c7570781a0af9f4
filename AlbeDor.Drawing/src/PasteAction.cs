/*
 * Pastes the clipboard elements at a point the user picks. Excute sets the Pasting status and
 * awaits docRt.Action.Paste to fill the pasting elements, then asks for an insertion point. While
 * it waits, DrawTrans translates the preview by the pointer position and DrawCache draws the
 * pasting elements at zero offset, so the preview follows the pointer. A picked point is handed to
 * Paste, which translates, inserts and commits the elements in one transaction. A cancel, a null
 * result or a point-less result just ends the action, and an exception in Paste rolls back.
 */
using System;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    public class PasteAction : ViewPortRtAction, ITransformDrawer
    {
        /// <summary>
        /// A new inputer is created on each Excute.
        /// </summary>
        PointInputer PointInputer;
        /// <summary>
        /// Set to true once the pasting elements are loaded; this class never resets it.
        /// </summary>
        public bool NeedUpdateCache { get; set; }

        public PasteAction(IDocumentEditor documentEditor) : base(documentEditor)
        {
        }

        public override void StartAction()
        {
            base.StartAction();
            // Pasting is added next to InAction, without clearing the other statuses.
            vportRt.SetStatus(ViewportStatus.Pasting);
        }

        public async void Excute(string[] args)
        {
            currExcuteName = "Paste";
            StartAction();
            await docRt.Action.Paste();
            NeedUpdateCache = true;

            PointInputer = new PointInputer(docEditor);
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            var result = await PointInputer.Execute("指定插入点：", false);
            if (PointInputer.isCancelled)
            {
                EndAction();
                return;
            }
            else if (result == null)
            {
                EndAction();
                return;
            }
            else
            {
                if (result.ValueX != null)
                {
                    try
                    {
                        Paste((Vector2)result.ValueX);
                        EndAction();
                    }
                    catch (System.Exception err)
                    {
                        RollBack();
                    }
                }
                else
                {
                    EndAction();
                }
            }
        }

        /// <summary>
        /// Elements are translated by the picked point's coordinates, so an element at (2,3) pasted
        /// at (100,50) ends up at (102,53). The batch manager is told before the transaction starts
        /// and is cleared on failure. The exception is rethrown so that Excute rolls back.
        /// </summary>
        private void Paste(Vector2 pickedPoint)
        {
            var vportRt = this.vportRt;
            var basePt = pickedPoint.Clone();
            BatchProcessElesManager.OnBatchProcessBefore(docRt.Action.PastingElements, docRt.Document,
                    BatchType.Paste);

            using (var t = docRt.Document.StartTransaction())
            {
                try
                {
                    foreach (var ele in docRt.Action.PastingElements)
                    {
                        ele.Translate(basePt.X, basePt.Y);
                        vportRt.ActiveElementSet.InsertElement(ele);
                    }
                    // Once all elements are inserted, each is opened for write inside the
                    // transaction; the returned object is discarded.
                    foreach (var item in docRt.Action.PastingElements)
                    {
                        _ = t.GetObject<LcElement>(item.Id, OpenMode.ForWrite);
                    }

                    t.Commit();
                    // Runs only after a successful commit and uses the id map of the pasting
                    // elements.
                    docRt.Document.SyncDriveGraphDuplicatedElements(docRt.Action.PastingElementIdMap);
                }
                catch (Exception err)
                {
                    BatchProcessElesManager.Clear(docRt.Document);
                    t.Dispose();
                    throw;
                }
            }

            // Runs after the transaction has closed, once per pasted element.
            foreach (var item in docRt.Action.PastingElements)
            {
                item.OnBatchInsertAfter();
            }

            // Every element in each pasting container is flagged as added.
            foreach (var set in docRt.Action.PastingContainers)
            {
                foreach (var element in set.Elements)
                {
                    element.DirtyType = DirtyType.Add;
                }
            }
        }

        /// <summary>
        /// Pasting is removed only if it is still set. Because this is an ITransformDrawer, the
        /// base also clears the transform drawer and any selection.
        /// </summary>
        public override void EndAction()
        {
            if (CheckStatus(ViewportStatus.Pasting))
            {
                vportRt.RemoveStatus(ViewportStatus.Pasting);
            }

            base.EndAction();
        }

        /// <summary>
        /// Outside the pasting status this returns an identity matrix. Otherwise it translates by
        /// the pointer, as Paste moves the elements by the picked point, so the copy's base point
        /// follows the pointer.
        /// </summary>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            if (!vportRt.CheckStatus(ViewportStatus.Pasting))
            {
                return new Matrix3();
            }
            return new Matrix3().Translate(PointerMovedWorldPosition.X, PointerMovedWorldPosition.Y);
        }

        public void DrawCache(LcCanvas2d canvas)
        {
            // Zero offset, because the pointer translation comes from DrawTrans.
            Vector2 offset = new Vector2();

            foreach (var item in docRt.Action.PastingElements)
            {
                var action = item.RtAction as ElementAction;
                action.SetViewport(vportRt);
                action.Draw(canvas, item, offset);
            }
        }
    }
}
