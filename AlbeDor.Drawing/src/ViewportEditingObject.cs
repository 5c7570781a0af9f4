/*
 * Defines the viewport edit states and an abstract base for objects that edit a referenced or
 * block element inside a viewport. EnterEdit and ExiteEdit stack one editing object over another.
 * Entering remembers the active editing object as parent, deactivates it, activates this one, and
 * swaps both the viewport's edit status and the main UI's reference-edit buttons or block-edit
 * tab. Exiting reverses those steps and then calls Dispose. Subclasses supply the commit, discard
 * and exit checks and may override Init, Active, Deactive, AddEdit and RemoveEdit.
 */
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// 光标键的状态
    /// </summary>
    public enum ViewportEditStatus
    {
        None = 0,

        /// <summary>
        /// 在参照编辑中
        /// </summary>
        RefEditing = 1,

        /// <summary>
        /// 在块编辑中，
        /// </summary>
        BEditing = 2,
    }

    public abstract class ViewportEditingObject: ElementSpace
    {
        public ViewportRuntime VportRt { get; set; }

        public LcObject Host { get; set; }

        public bool IsChange { get; set; }

        public int Index { get; set; } = 0;

        public ViewportEditStatus EditStatus { get; set; } = ViewportEditStatus.RefEditing;

        public Matrix3[] RefMatrixes { get; set; }

        /// <summary>
        /// Index selects the entry of RefMatrixes; RefMatrixes must be set and Index must be in
        /// range before this is read, or the array access throws.
        /// </summary>
        public Matrix3 TargetMatrix { get { return RefMatrixes[Index]; } }

        public abstract bool CheckExit(out string msg);
        public abstract void DiscardChange();
        public abstract void AcceptChange();

        /// <summary>
        /// The editing object that was active when this one was entered; ExiteEdit reactivates it.
        /// </summary>
        protected ViewportEditingObject ParentEditObj { get; set; }

        public ViewportEditingObject(ViewportRuntime vportRt, LcObject host)
        {
            this.VportRt = vportRt;
            this.Host = host;
            this.IsFireChangedEvent = true;
        }

        /// <summary>
        /// 进入编辑模式
        /// </summary>
        public void EnterEdit()
        {
            // Any running viewport command or current selection is cancelled before the active
            // element set changes.
            if (VportRt.Status != ViewportStatus.None || VportRt.docRt.Action.SelectedElements.Count > 0)
            {
                VportRt.CancelAll();
            }

            this.Initilize(VportRt.docRt.Document);

            this.Init();

            // The parent must be captured before Active runs, because Active replaces
            // VportRt.ActiveElementSet with this object.
            this.ParentEditObj = VportRt.ActiveElementSet as ViewportEditingObject;
            if (ParentEditObj != null)
            {
                // Deactive points the viewport back at model space, so the Active call below finds
                // no editing object there and keeps ParentEditObj as just set.
                ParentEditObj.Deactive();
            }
            this.Active();

            // Only one previous status is kept. For example, entering a block edit from a
            // reference edit saves RefEditing here, removes the reference-edit close buttons and
            // adds the block-edit tab.
            this.VportRt.ParentEditStatus = this.VportRt.EditStatus;
            this.VportRt.EditStatus = this.EditStatus;

            if(VportRt.ParentEditStatus == ViewportEditStatus.RefEditing)
            {
                AppRuntime.ActiveMainUI.RemoveRefEditCloseButtons();
            }
            else if (VportRt.ParentEditStatus == ViewportEditStatus.BEditing)
            {
                AppRuntime.ActiveMainUI.RemoveBlockEditTab();
            }

            if (EditStatus == ViewportEditStatus.RefEditing)
            {
                AppRuntime.ActiveMainUI.AddRefEditCloseButtons();
            }
            else if (EditStatus == ViewportEditStatus.BEditing)
            {
                AppRuntime.ActiveMainUI.AddBlockEditTab();
            }
        }

        public virtual void Init()
        {
        }

        public virtual void Active()
        {
            ViewportEditingObject refEditing = VportRt.ActiveElementSet as ViewportEditingObject;
            if (refEditing != null)
            {
                this.ParentEditObj = refEditing;
            }
            VportRt.ActiveElementSet = this;
            VportRt.DeactiveElementSet = null;
        }

        public virtual void Deactive()
        {
            // Always falls back to model space, not to a parent editor; ExiteEdit reactivates the
            // parent itself afterwards.
            VportRt.ActiveElementSet = VportRt.docRt.Document.ModelSpace;
            VportRt.DeactiveElementSet = null;
        }

        public virtual void Dispose()
        {

        }

        /// <summary>
        /// 退出参照编辑
        /// </summary>
        public void ExiteEdit()
        {
            if (VportRt.Status != ViewportStatus.None || VportRt.docRt.Action.SelectedElements.Count > 0)
            {
                VportRt.CancelAll();
            }

            this.Deactive();
            if (this.ParentEditObj != null)
            {
                this.ParentEditObj.Active();
            }

            // Restores the status saved by EnterEdit and resets the saved slot to None.
            VportRt.EditStatus = VportRt.ParentEditStatus;
            VportRt.ParentEditStatus = ViewportEditStatus.None;

            if (EditStatus == ViewportEditStatus.RefEditing)
            {
                AppRuntime.ActiveMainUI.RemoveRefEditCloseButtons();
            }
            else if(EditStatus == ViewportEditStatus.BEditing)
            {
                AppRuntime.ActiveMainUI.RemoveBlockEditTab();
            }

            if (VportRt.EditStatus == ViewportEditStatus.RefEditing)
            {
                AppRuntime.ActiveMainUI.AddRefEditCloseButtons();
            }
            else if (VportRt.EditStatus == ViewportEditStatus.BEditing)
            {
                AppRuntime.ActiveMainUI.AddBlockEditTab();
            }

            // Dispose runs last, after the parent is active again and the UI has been switched
            // back.
            Dispose();
        }

        public virtual void AddEdit(List<LcElement> elements)
        {
        }

        public virtual void RemoveEdit(List<LcElement> elements) 
        {
        }
    }
}
