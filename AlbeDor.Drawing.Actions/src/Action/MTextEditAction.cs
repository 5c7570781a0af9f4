/*
 * Edits an existing multi-line text. ExecEdit uses the first selected element when it is an
 * LcMText and otherwise asks the user to pick one. It then hides the element, takes its MtextChars
 * list as the working text with the cursor after the last entry, and awaits a text input whose
 * point, if any, it keeps. The second constructor binds the action to an MTextAction and the text
 * it holds at that moment.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;

namespace AlbeDor.Drawing.Actions.Action
{
    public class MTextEditAction : ElementEditAction
    {
        public LcMText CurTextEle;
        public MTextAction textAction;
        private List<LcMTextFragment> _text;
        private int _cursorIdx;
        private Vector2 _pos;
        public bool IsEdit;

        public MTextEditAction(IDocumentEditor docEditor) : base(docEditor) { }

        public MTextEditAction(IDocumentEditor docEditor, MTextAction mTextAction) : this(docEditor)
        {
            this.textAction = mTextAction;
            // Reads mText once, so it must already be set; later changes to textAction.mText are
            // not seen here.
            CurTextEle = mTextAction.mText;
        }

        public async void ExecEdit(string[] args = null)
        {
            StartEditing();
            vportRt.Control.SetTextEdit(true);
            commandCtrl.EnabledControl(false);

            // The selection is used only when its first element is an LcMText.
            if (this.docRt.Action.SelectedElements == null || this.docRt.Action.SelectedElements.Count == 0 || !(this.docRt.Action.SelectedElements[0] is LcMText))
            {
                //选择图元
                var input = new ElementInputerOnce(docEditor);
                input.InputSystem.DynamicInput.SetInputUnState();
                var result = await input.Execute("选择注释对象");
                // A cancelled or empty pick ends editing, and so does a picked element that is
                // not an MText.
                var pickedText = result?.ValueX as LcMText;
                if (input.isCancelled || pickedText == null)
                {
                    commandCenter.WriteInfo("选择对象：未找到对象");
                    EndEditing();
                    return;
                }
                CurTextEle = pickedText;
                input = null;
            }
            else
            {
                CurTextEle = this.docRt.Action.SelectedElements[0] as LcMText;
            }


            _text = CurTextEle.MtextChars;
            // The element stays hidden while edited; this method does not restore Renderable.
            CurTextEle.Renderable = false;
            _cursorIdx = _text.Count;
            IsEdit = true;

            //输入点
            var textInput = new TextInputer(docEditor);
            var result1 = await textInput.Execute();
            if (!textInput.isCancelled && result1 != null)
            {
                if (result1 != null)
                {
                    var point = result1.ValueX as Vector2;
                    if (point != null)
                        _pos = point;
                }
            }

            // Runs on every path that reaches here, cancelled input included.
            EndEditing();
        }
    }
}
