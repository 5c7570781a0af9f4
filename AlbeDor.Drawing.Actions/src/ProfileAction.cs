/*
 * Turns selected curves into a named profile and places or edits references to profiles.
 * ExecCreate loops a dialog in which the user picks an insertion point or outline elements until
 * another action ends the loop. On OK, CreateProfile shifts the elements so the picked point
 * becomes the origin, converts them, and checks their loops. On success it registers the profile
 * and inserts a reference at the picked point; on failure it undoes the shift and restores the
 * elements. ExecCreateRef places a reference to an existing profile, while MenuExecEdit and
 * ExecEdit resolve a profile id and open it for editing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Core;
using AlbeDor.Compatibility;
using AlbeDor.Runtime;
using ThreeJs4Net;
using AlbeDor.RenderUtils;

namespace AlbeDor.Drawing.Actions
{
    public class ProfileAction : ContainerAction
    {
        /// <summary>
        /// Created at the start of ExecCreate and ExecCreateRef and set to null before EndAction.
        /// CreateProfile reports errors through it, so it must run while this field is set.
        /// </summary>
        PointInputer pointInputer;
        public ProfileAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }
        public async void ExecCreate(string[] args)
        {
            StartAction();
            pointInputer = new PointInputer(docEditor);
            var eleSetInputer = new ElementSetInputer(docEditor);
            selectedElements = new List<LcElement>();
            //IBlockDefWindow
            IBlockDefWindow windlg = AppRuntime.UISystem.CreateWindow("BlockDefWindow",
                "Profile", this.docRt.Document) as IBlockDefWindow;
            // A pre-selection seeds the dialog, but any element that is not a line, polyline, arc
            // or circle ends the command before the dialog is shown.
            if (this.docRt.Action.SelectedElements.Count > 0)
            {
                selectedElements = this.docRt.Action.SelectedElements.ToList();
                var r = selectedElements.Any(n => n.Type != BuiltinElementType.Line && n.Type != BuiltinElementType.PloyLine
                 && n.Type != BuiltinElementType.Arc && n.Type != BuiltinElementType.Circle);
                if (r)
                {
                    pointInputer.WriteInfo("请选择线段类型元素！");
                    pointInputer = null;
                    EndAction();
                    return;
                }
                windlg.Elements = selectedElements;
            }
            basePoint = new Vector2();
            bool confirmed = false;
            // The dialog is shown again after each pick. The loop ends when the dialog returns
            // anything but OK, or when CurrentAction is neither pick action.
            while (AppRuntime.UISystem.ShowDialog(windlg) == LcDialogResult.OK)
            {
                if (windlg.CurrentAction == "SelectPoint")
                {
                    // The earlier selection is reset to normal, unselected status before the point
                    // is picked.
                    selectedElements.ForEach(n =>
                    {
                        n.IsSelected = false;
                        n.IsSelectChange = true;
                        n.RtStatus = ElementStatus.Normal;
                    });
                    var r = await pointInputer.Execute("输入插入点：", false);
                    // If no point comes back, basePoint keeps its earlier value, which is the
                    // origin until a point is picked.
                    if (r.ValueX != null)
                    {
                        basePoint = (Vector2)r.ValueX;
                        windlg.BasePoint = basePoint;
                    }
                }
                else if (windlg.CurrentAction == "SelectObjects")
                {
                    var r = await eleSetInputer.Execute("请选择轮廓：");
                    // The new selection replaces the old list and is not type-checked the way the
                    // pre-selection was.
                    selectedElements = (List<LcElement>)r.ValueX;
                    windlg.Elements = selectedElements;
                }
                else
                {
                    confirmed = true;
                    break;
                }
            }
            // Closing the dialog without OK leaves confirmed false, so nothing is created.
            if (confirmed && windlg.CurrentAction == "OK")
            {
                if (selectedElements.Count == 0)
                {
                    this.commandCtrl.WriteInfo("未选择轮廓线元素！");
                }
                else
                {
                    containerName = windlg.BlockName;
                    CreateProfile();
                    this.docRt.Action.CancelAll();
                }
            }
            pointInputer = null;
            EndAction();
        }

        public async void ExecCreateRef(string[] args)
        {
            // The command name is set before StartAction.
            currExcuteName = "ProfileRef";
            StartAction();
            pointInputer = new PointInputer(docEditor);
            ISectionWindow windlg = AppRuntime.UISystem.CreateWindow("SectionsForm", this.docRt.Document) as ISectionWindow;
            var r = AppRuntime.UISystem.ShowDialog(windlg);
            if (r == LcDialogResult.OK)
            {
                var r2 = await pointInputer.Execute("输入插入点：", false);
                if (r2.ValueX != null)
                {
                    basePoint = (Vector2)r2.ValueX;
                    // The dialog's section id string is parsed into the long key of the shared
                    // profile table.
                    LcProfile profile = SectionManager.Profiles[long.Parse(windlg.SectionId)];
                    var profileRef = this.docRt.Document.CreateObject<LcProfileRef>(profile);
                    // The reference is placed by pure translation to the picked point.
                    profileRef.Matrix = Matrix3.GetTranslate(basePoint);
                    vportRt.ActiveElementSet.InsertElement(profileRef);
                }
            }
            pointInputer = null;
            EndAction();
        }

        private void CreateProfile()
        {
            LcDocument doc = this.docRt.Document;
            LcProfile profile = doc.CreateObject<LcProfile>();
            profile.Name = containerName;
            // Shifting by -basePoint makes the picked point the profile's origin. With a base of
            // (100,50), a point at (110,60) becomes (10,10); the reference's translation by
            // basePoint later puts it back at (110,60).
            foreach (var item in this.selectedElements)
            {
                item.Translate(-basePoint);
            }
            //先移除
            vportRt.ActiveElementSet.RemoveElements(selectedElements);
            //将元素转化为线脚图元
            var newEntities = profile.ConvertToLcProfilePolyline(selectedElements);
            profile.InsertElements(newEntities);
            if (profile.CheckLoops(out string errMsg))
            {
                // The base point is zero because the elements are already relative to the picked
                // point.
                profile.BasePoint = Vector2.Zero;
                doc.Profiles.Add(profile);
                SectionManager.Profiles.Add(profile);

                var profileRef = doc.CreateObject<LcProfileRef>(profile);
                profileRef.Matrix = Matrix3.GetTranslate(basePoint);
                vportRt.ActiveElementSet.InsertElement(profileRef);
                return;
            }
            else
            {
                // On failure the shift is reversed and the elements go back into the viewport, so
                // the drawing ends as it began and only errMsg is shown.
                foreach (var item in this.selectedElements)
                {
                    item.Translate(basePoint);
                }
                profile.RemoveElements(selectedElements);
                vportRt.ActiveElementSet.InsertElements(selectedElements);
                pointInputer.WriteInfo(errMsg, "创建失败", "");
            }
        }

        public async void MenuExecEdit(string[] args)
        {
            // Takes the first selected element that is a profile reference or has either display
            // name, so selection order decides which one is edited.
            var selEle = this.docRt.Action.SelectedElements.FirstOrDefault(n => n is LcProfileRef || n.Type.DispalyName == "线脚路径" || n.Type.DispalyName == "拉伸体");
            if (selEle != null)
            {
                var profileRef = selEle as LcProfileRef;
                if (profileRef != null)
                {
                    this.ExecEdit(new string[] { profileRef.Profile.Id.ToString() });
                }
                else if (selEle.Type.DispalyName == "线脚路径" || selEle.Type.DispalyName == "拉伸体")
                {
                    // For these component instances, the profile id is read from the "SectionId"
                    // property.
                    var componentEle = selEle as LcComponentInstance;
                    this.ExecEdit(new string[] { componentEle.Properties.GetValue<string>("SectionId") });
                }
            }
        }

        public async void ExecEdit(string[] args)
        {
            long sectionId = 0;
            LcProfile sectionDef;
            // With no argument, a dialog asks for the section, and cancelling it ends the command.
            if (args == null || args.Length < 1)
            {
                ISectionWindow windlg = AppRuntime.UISystem.CreateWindow("SectionsForm", this.docRt.Document.Uuid) as ISectionWindow;
                var r = AppRuntime.UISystem.ShowDialog(windlg);
                if (r != LcDialogResult.OK) return;
                sectionId = long.Parse(windlg.SectionId);
            }
            else
            {
                sectionId = long.Parse(args[0]);
            }
            // An id missing from the profile table ends the command without a message.
            if (!SectionManager.Profiles.TryGetValue(sectionId, out sectionDef))
            {
                return;
            }
            // The profile is wrapped in an editing object over the current viewport and handed to
            // a viewport edit action.
            SectionEditingObject so = new SectionEditingObject(vportRt, sectionDef);
            ViewPortEditAction editAction = new ViewPortEditAction(docEditor);
            editAction.BEdit(so);
        }
    }
}
