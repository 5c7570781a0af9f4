/*
 * Lets the user pick a component definition from a shared selection window and place a new
 * instance of it at a picked point, and rebinds existing instances after their definitions change.
 * The selection window lives in a static field, so every instance of this action shares it. It is
 * created on first use, reset when the requested major code changes, and otherwise just pointed at
 * the current document. Its confirm event builds and places the instance, and its destroy event
 * drops the shared reference. The refresh path reloads each used definition and rebinds the
 * instances whose definitions sit in the manager's pending set.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing
{
    public class InsertNewComponentAction : ElementAction
    {
        /// <summary>
        /// Shared selection window; it stays null until the first selection call and is set back to
        /// null when the window is destroyed.
        /// </summary>
        static ComUIManager _comSlRt;
        /// <summary>
        /// Major code the shared window was last opened or reset with, compared on the next call to
        /// decide between reset and rebind.
        /// </summary>
        static string _lastSelMajorCode;

        public InsertNewComponentAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        public async void ExecCreate(string[] args)
        {
            SelectInsertCom();
        }

        public async void ExecCreateByMajorCode(string[] args, string majorCode)
        {
            SelectInsertComByMajorCode(majorCode);
        }

        public async void RefreshfComDefStyle(string[] args)
        {
            // Reloads each definition used by the document from its file path. The list entry is
            // not replaced: Copy is called on the existing object with the reloaded one.
            for (int i = 0; i < docRt.Document.UsedComponentDefinitions.Count; i++)
            {
                var defOld = docRt.Document.UsedComponentDefinitions[i];
                var defNew = AlbeDor.Core.ComponentDefinitionManager.GetDefByPath(defOld.FilePath, null);
              
                defOld.Copy(defNew);
            }

            // The instances are collected into a list before the loop, so the element sets are not
            // enumerated while instances are being changed.
            GetComponentInstance(vportRt.DocEditor.DocRt.Document, ComponentDefinitionManager.NeedRefLcComponentDefinitions).ToList().ForEach(e => {
                LcComponentInstance comInstance = e as LcComponentInstance;
                var defNew = ComponentDefinitionManager.NeedRefLcComponentDefinitions.Where(m => m.Id == comInstance.Definition.Id).FirstOrDefault();
                // Without a pending definition whose Id matches, the instance keeps its old
                // definition but is still cleared and marked for a render update.
                if (defNew != null)
                {
                    comInstance.Definition = defNew;
                    
                }
                comInstance.ClearShapes();
                comInstance.DirtyType= DirtyType.UpdateRenderData;
            });

            // The pending set is emptied once its instances have been handled.
            ComponentDefinitionManager.NeedRefLcComponentDefinitions.Clear();

        }

        /// <summary>
        /// An element matches only when it is an LcComponentInstance with a non-null Definition
        /// whose Id equals the Id of some definition in the set. Model space is searched first,
        /// then each block, with the recursive flag set to true.
        /// </summary>
        public IEnumerable<IComponentInstance> GetComponentInstance(LcDocument doc, HashSet<LcComponentDefinition> defs)
        {
            var instances = new List<IComponentInstance>();
            var modelInstances = ElementSetExtensions.GetElements(doc.ModelSpace, true).OfType<IComponentInstance>()
                .Where(m => defs.Any(a => m is LcComponentInstance ci && ci.Definition != null && a.Id == ci.Definition.Id));
            instances.AddRange(modelInstances);
            foreach (LcBlock block in doc.Blocks)
            {
                var blockInstances = ElementSetExtensions.GetElements(block, true).OfType<IComponentInstance>()
                    .Where(m => defs.Any(a => m is LcComponentInstance ci && ci.Definition != null && a.Id == ci.Definition.Id));
                instances.AddRange(blockInstances);
            }
            return instances;
        }

        public void SelectInsertCom()
        {
            SelectInsertComByMajorCode("");
            _lastSelMajorCode = "";
        }

        /// <summary>
        /// There are three cases. For example, a first call with "A" creates and shows the window.
        /// A later call with "B" resets it to "B". Another call with "B" only rebinds it to this
        /// action's document.
        /// </summary>
        public void SelectInsertComByMajorCode(string majorCode)
        {
            if (_comSlRt == null)
            {
                _comSlRt = new ComUIManager(docRt, majorCode);
                _comSlRt.ConfirmAfter += ComSlRt_ConfirmAfter;
                _comSlRt.Destroy += ComSlRt_Destroy;
                _comSlRt.ShowControl();
            }
            else if (_lastSelMajorCode != majorCode)
            {
                _comSlRt.Reset(docRt, majorCode);
            }
            else
            {
                _comSlRt.SetDocRt(docRt);
            }

            _lastSelMajorCode = majorCode;
        }

        private async void ComSlRt_ConfirmAfter(LcComponentDefinition comDef, LcComponentSymbol lcComponentSymbol)
        {
            try
            {
                // Returns when no definition was selected.
                StartCreating();

                this.SetDocEditor(DocumentManager.ActiveDocEditor);
                if (DocumentManager.ActiveDocEditor.EditorType == EditorType.UiControl && DocumentManager.ActiveDocEditor.Name != docEditor.Name)
                {
                    this.SetDocEditor(DocumentManager.ActiveDocEditor);
                }
                if (comDef == null)
                {
                    return;
                }
                // The last 2D and 3D providers supply the shape and solid names given to the new
                // instance.
                var shape2dProvider = comDef.Shape2dProviders.LastOrDefault();
                var solid3dProvider = comDef.Solid3dProviders.LastOrDefault();
                IComponentInstance comIns = comDef.CreateInstance();
                if (comIns == null)
                {
                    return;
                }

                if (comIns is LcComponentInstance comInstance)
                {
                    comInstance.ShapeName = shape2dProvider?.Name;
                    comInstance.SolidName = solid3dProvider?.Name;
                    comInstance.Sysmbol = lcComponentSymbol;
                }

                ((comIns as AlbeDor.Core.LcElement).RtAction as ComponentInstance2dAction)?.OnActionStart(this.docRt,comIns);

                PointInputer pointInputer = new PointInputer(docEditor,null);
                // Waits for the user to pick a point. Cancellation or a null result skips
                // placement.
                var result = await pointInputer.Execute("选择要插入的位置", false);
                if (!pointInputer.isCancelled && result != null)
                {
                    // When ValueX is not a Vector2, the instance is translated by a
                    // default-constructed vector.
                    Vector2 pos = new Vector2();
                    Vector2 center = result.ValueX as Vector2;
                    if (center != null)
                    {
                        pos = center;
                    }
                    // The instance is moved to the picked point before it is inserted into the
                    // active element set.
                    comIns.Transform3d.Translate(pos.ToVector3());
                    vportRt.ActiveElementSet.InsertElement(comIns as LcElement);
                    ((comIns as LcElement).RtAction as ComponentInstance2dAction)?.OnActionEnd(this.docRt, comIns);
                }

                EndCreating();
            }
            catch (Exception)
            {
                // Any exception raised during creation is reported as a single info message to the
                // command center.
                commandCenter.WriteInfo("插入构件有误请检查", false);
            }
        }

        
        private async System.Threading.Tasks.Task<bool> Insert_ValvePart(LcComponentInstance comIns)
        {
         

            // Picks one element and a point. A picked LcElement makes the valve part reset itself
            // against that element at the point; otherwise the point becomes the position.
            ElementInputerOnce elementInputer = new ElementInputerOnce(docEditor);
            var result = await elementInputer.Execute("选择要插入的位置");
            if (!elementInputer.isCancelled && result != null)
            {
                Vector2 pos = new Vector2();
                Vector2 center = result.Extent as Vector2;
                if (center != null)
                {
                    pos = center;
                }

                if (result.ValueX != null)
                {
                    var lcElement = result.ValueX as LcElement;
                    if (lcElement != null)
                    {
                        (comIns as IValvePart).ResetValvePartInstance(lcElement, pos);
                    }
                    else
                    {
                        comIns.Position.Copy(pos.ToVector3());
                    }
                }
                else
                {
                    comIns.Position.Copy(pos.ToVector3());
                }
              


                vportRt.ActiveElementSet.InsertElement(comIns);

            }
            // Returns true whether or not the pick was cancelled.
            return true;
        }

        private void ComSlRt_Destroy()
        {
            // Dropping the static reference makes the next selection call create a new window.
            if (_comSlRt != null)
            {
                _comSlRt.Control = null;
                _comSlRt = null;
            }
        }
    }
}
