/*
 * Implements the ATTDEF command, which creates attribute definitions, and the EATTEDIT command,
 * which opens attribute editing for a selected block reference. ExecCreate shows a definition
 * dialog and copies the tag, prompt, default text, height and rotation from it into a new
 * definition. It takes the text style and alignment from the document's active settings, then
 * waits for a picked insertion point before adding the definition to the active element set. Both
 * commands run their work between StartAction and EndAction. Initilize registers a shared instance
 * as the handler for attribute-definition elements.
 */
using System;
using System.Collections.Generic;


using ThreeJs4Net;

using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Core.Text;
using AlbeDor.Runtime;
using AlbeDor.Drawing;
using AlbeDor.Runtime.Interface;


namespace AlbeDor.Drawing.Actions
{
    public class AttributeDefinitionAction : TextAction
    {
        private static readonly LcCreateMethod[] CreateMethods =
        {
          new LcCreateMethod(){ Name = "ATTDEF",Description="创建ATTDEF",Steps= new LcCreateStep[]{
               new LcCreateStep() {Name="Step0",Options="指定起点:" },
               new LcCreateStep() {Name="Step1",Options="指定引线基线的位置:" },
               new LcCreateStep() {Name="Step2",Options="指定引线箭头的位置:" },
            } }
        };
        #region 属性

        private Vector2 StartPoint;
        private Vector2 EndPoint;
        private LcTextStyle textStyle;
        private TextEditAction textEditAction;
        public LcMText mText = null;
        private String _gripName;
        private Vector2 _position;
        public Vector2 PrePoint { get; set; }
        private LcAttributeDefinition _LcAttributeDefinition;
        private List<Vector2> points;
        private bool abandon;
        private Vector2 firstPoint { get; set; }
        private Vector2 secondPoint { get; set; }
        private LcAttributeDefinition lcAttributeDefinition { get; set; }
        private PointInputer inputer { get; set; }
        private List<Curve2d> Segments { get; set; }
        #endregion

        #region 构造函数

        public AttributeDefinitionAction()
        {

        }

        public AttributeDefinitionAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：ATTDEF");
        }

        #endregion

        #region 方法

        /// <summary>
        /// Registers an instance built with the parameterless constructor, which has no document
        /// editor, both in ElementActions and in the document-wide table keyed by element type.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.AttributeDefinition = new AttributeDefinitionAction();
            LcDocument.ElementActions.Add(BuiltinElementType.AttributeDefinition, ElementActions.AttributeDefinition);
        }
        public async void EattEdit(string[] args = null)
        {
            currExcuteName = "EATTEDIT";
            this.StartAction();
            // Acts only when the first selected element is a block reference whose block has at
            // least one attribute definition; in every other case no window opens and EndAction
            // still runs.
            if (this.docRt.Action.SelectedElements?.Count > 0)
                if (this.docRt.Action.SelectedElements[0] is LcBlockRef lcBlockRef)
                    if (lcBlockRef.Block.AttributeDefinitions != null && lcBlockRef.Block.AttributeDefinitions.Count > 0)
                    {
                        var AttributeForm = (IBlockAttributeDefinition)AppRuntime.UISystem.CreateWindow("BlockAttribute  DefinitionForm", new object[] { lcBlockRef });
                        // The window receives the block reference itself; DirtyType is set to
                        // Change only after OK, so a dismissed dialog leaves the reference
                        // unflagged.
                        if (AppRuntime.UISystem.ShowDialog(AttributeForm, null) == LcDialogResult.OK)
                        {
                            lcBlockRef.DirtyType = DirtyType.Change;
                        }
                    }
            this.EndAction();
        }
        public async void ExecCreate(string[] args = null)
        {
            currExcuteName = "AttributeDefinition";
            this.StartAction();
            var AttributeForm = (IAttributeDefinition)AppRuntime.UISystem.CreateWindow("AttributeDefinitionForm", new object[] { this });

            // On any result other than OK no definition is created and control goes straight to
            // EndAction.
            if (AppRuntime.UISystem.ShowDialog(AttributeForm, null) == LcDialogResult.OK)
            {
                inputer = new PointInputer(docEditor);
                var method = CreateMethods[0];
                lcAttributeDefinition = new LcAttributeDefinition();

                lcAttributeDefinition.Tag = AttributeForm.AttributeDefinition.Tag;
                lcAttributeDefinition.Prompt = AttributeForm.AttributeDefinition.Prompt;
                lcAttributeDefinition.NormalTextstring = AttributeForm.AttributeDefinition.TextString;
                // TextString is set to the tag rather than the default value, so the definition
                // shows its tag; the default entered in the dialog is kept in NormalTextstring.
                lcAttributeDefinition.TextString = AttributeForm.AttributeDefinition.Tag;
                lcAttributeDefinition.TextStyleName = docRt.Document.ActiveTextStyle.StyleName;
                lcAttributeDefinition.AlignmentMode = docRt.Document.ActiveAlignment;
                lcAttributeDefinition.Height = AttributeForm.AttributeDefinition.Height;
                lcAttributeDefinition.Rotation = AttributeForm.AttributeDefinition.Rotation;
                var step = method.Steps[0];
                var result = await inputer.Execute(step.Options, false);
                // A null ValueX means no point was given, and the definition is then never placed,
                // initialised or added.
                if (result.ValueX != null)
                {
                    StartPoint = (Vector2)result.ValueX;
                    // Location is assigned before Initilize and before insertion, so both see the
                    // picked point.
                    lcAttributeDefinition.Location = StartPoint;
                    lcAttributeDefinition.Initilize(docRt.Document);
                    vportRt.ActiveElementSet.InsertElement(lcAttributeDefinition);
                    // The list is created on first use; the same object is then held both as an
                    // element of the set and in its AttributeDefinitions list.
                    if (vportRt.ActiveElementSet.AttributeDefinitions == null) vportRt.ActiveElementSet.AttributeDefinitions = new List<LcAttributeDefinition>();
                    vportRt.ActiveElementSet.AttributeDefinitions.Add(lcAttributeDefinition);
                }
            }
            this.EndAction();
        }

        /// <summary>
        /// Runs the base cancellation first, then removes the pending prompt from the command line.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            this.commandCtrl.DeletePrompt();
        }
        #endregion
    }
}
