/*
 * Manages external references for the open document. It lists xref definitions and the model-space
 * elements that reference them, attaches, detaches, unloads, reloads and binds them, and counts
 * their uses. Attach places a new LcXrefRef using the insertion, scale and rotation held in an
 * XrefFileInfo. ExecSelectParams can fill those values on screen: it loads a draft of the file,
 * awaits one point per enabled parameter and writes each result back into the same info object.
 * While a pick is active, the CurrentSelect, CurrentInfo, CurrentDraft and CurrentBox fields are
 * shared with DrawTemp, which previews the scale rectangle or the rotated outline from the cursor.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class XrefConfigAction : ContainerRefAction
    {
        /// <summary>
        /// Prompt table read by position in ExecSelectParams: index 0 is insertion, 1 is scale and
        /// 2 is rotation, each with one step whose Options text is passed to the point inputer. It
        /// is static but rebuilt by every call of the constructor that takes an editor, so the
        /// picks need at least one such instance to have been created.
        /// </summary>
        public static LcCreateMethod[] CreateMethods;
        /// <summary>
        /// Window created by ExecCreate; ExecSelectParams calls Append on it only when it is not
        /// null.
        /// </summary>
        IXrefConfig CurrentConfig = null;
        /// <summary>
        /// Same object as the param passed to ExecSelectParams, so writes through either name land
        /// in one place.
        /// </summary>
        XrefFileInfo CurrentInfo = null;
        /// <summary>
        /// Draft loaded from the chosen file; its type selects the scale and rotation formulas and
        /// its status gates the preview.
        /// </summary>
        LcXref CurrentDraft = null;
        /// <summary>
        /// Unscaled extents of the draft, used as the divisor for drawing scale factors and as the
        /// base size of preview shapes.
        /// </summary>
        Box2 CurrentBox = null;
        PointInputer pointInputer = null;
        /// <summary>
        /// Parameter currently being picked; None turns the preview in DrawTemp off.
        /// </summary>
        SelectParamOnScreen CurrentSelect = SelectParamOnScreen.None;
        public XrefConfigAction(IDocumentEditor docEditor) : base(docEditor) {
            CreateMethods = new LcCreateMethod[] {
              new LcCreateMethod(){ Name = "SelectInsertion", Description = "选取插入点", Steps = new[] {
                   new LcCreateStep() {  Name = "Step0", Options = "指定插入点:"},
              } },
              new LcCreateMethod(){ Name = "SelectScale", Description = "选取缩放比例", Steps = new[] {
                   new LcCreateStep() {  Name = "Step0", Options = "指定缩放因子:"},
              } },
              new LcCreateMethod(){ Name = "SelectRotation", Description = "选取旋转角度", Steps = new[] {
                   new LcCreateStep() {  Name = "Step0", Options = "指定旋转角度:"},
              } },
            };
        }
        /// <summary>
        /// Leaves CreateMethods as it is, since only the other constructor builds the prompt table.
        /// </summary>
        private XrefConfigAction() { }
        internal static void Initilize()
        {

        }

        /// <summary>
        /// Returns a new list, so adding or removing items in it does not change the document's
        /// collection.
        /// </summary>
        public List<LcXref> GetInfo()
        {
            List<LcXref> result = new();
            foreach (LcXref xref in docRt.Document.Xrefs)
            {
                result.Add(xref);
            }
            return result;
        }

        public LcDocument GetMainDoc()
        {
            return docRt.Document;
        }

        /// <summary>
        /// Scans only model-space elements; references held anywhere else are not returned.
        /// </summary>
        public List<LcXrefRef> GetRefInfo()
        {
            List<LcXrefRef> result = new();
            foreach (LcElement element in docRt.Document.ModelSpace.Elements)
            {
                if (element is LcXrefRef)
                {
                    result.Add(((LcXrefRef)element));
                }
            }
            return result;

        }

        /// <summary>
        /// Selecting everything and then clearing the selection leaves nothing selected before the
        /// editors are redrawn.
        /// </summary>
        public void Refresh()
        {
            docRt.Action.SelectAll();//选中所有元素
            docRt.Action.ClearSelects();//取消选中
            docRt.RefreshDrawingEditors();
        }

        //粘贴
        public void Attach(XrefFileInfo fileInfo)
        {
            StartExcute("");
            // Attaching the current drawing to itself is refused here by comparing the two path
            // strings as given.
            if (fileInfo.FilePath == docRt.Document.FilePath)
            {
                commandCtrl.WriteInfo("错误: 可能循环参照到当前图形。 *无效*");
                return;
            }
            // If AttachXref gives null, the history record below is still written, but no
            // reference element is created.
            LcXref xref = docRt.Document.AttachXref(fileInfo.FilePath, fileInfo.IsOverlay);

            string description = $"当前文件:{docRt.Document.FilePath}"
               + $"\n 外参文件:{fileInfo.FilePath}"
               + $"\n 类型:{(fileInfo.IsOverlay ? "覆盖" : "附着")}";
            PunchRecordGeneral record = new("插入外参文件", description);
            record.RecordPunch();


            if (xref != null)
            {
                // The reference's transform comes from the insertion point, the X and Y scales and
                // the rotation; Initilize is called with the document before the element goes into
                // the active set.
                LcXrefRef refRef = new LcXrefRef(xref);
                refRef.EvalMatrix(new(fileInfo.InsertionX, fileInfo.InsertionY),
                    new(fileInfo.ScaleX, fileInfo.ScaleY), fileInfo.Rotation);
                refRef.Initilize(docRt.Document);
                vportRt.ActiveElementSet.InsertElement(refRef);

                Refresh();//参照时刷新界面
            }
            EndExcute();

        }


        /// <summary>
        /// Removes every model-space reference to the given definition, then the definition itself;
        /// matches are collected first and removed in one call after the loop, so the collection is
        /// not changed while it is enumerated.
        /// </summary>
        public void Detach(LcXref fileInfo)
        {
            StartExcute("");
            // Both sides are full paths, so relative and absolute forms of the current file are
            // caught.
            if (fileInfo.FullFilePath == Path.GetFullPath(docRt.Document.FilePath))
            {
                commandCtrl.WriteInfo("错误: 可能循环参照到当前图形。 *无效*");
                return;
            }
            List<LcElement> elements = new List<LcElement>();
            foreach (LcElement element in docRt.Document.ModelSpace.Elements)
            {
                if (element is LcXrefRef)
                {
                    LcXrefRef xrefRef = element as LcXrefRef;
                    // Matching is by Name only; references whose Xref is null are skipped.
                    if (xrefRef != null && xrefRef.Xref != null && xrefRef.Xref.Name == fileInfo.Name)
                    {
                        elements.Add(element);
                    }
                }
            }
            docRt.Document.ModelSpace.RemoveElements(elements);

            docRt.Document.DetachXref(fileInfo);
            Refresh();//解除外参时刷新界面

            EndExcute();


        }

        /// <summary>
        /// Each definition in the document receives the status call with the target name, not only
        /// the definition that matches it; Refresh runs after EndExcute.
        /// </summary>
        public void Unload(LcXref fileInfo)
        {
            StartExcute("");
            foreach (LcXref xref in docRt.Document.Xrefs)
            {
                xref.SetStatusForAll(fileInfo.Name, XrefStatus.Unloaded);
            }
            EndExcute();
            Refresh();//卸载外参时刷新界面



        }


        /// <summary>
        /// Only definitions whose name matches are reloaded.
        /// </summary>
        public void Reload(LcXref fileInfo)
        {
            StartExcute("");
            foreach (LcXref xref in docRt.Document.Xrefs)
            {
                if (xref.Name == fileInfo.Name)
                {
                    xref.Reload(docRt.Document);
                }
            }
            // Reload runs first; only then is the Resolved status set across all xrefs for this
            // name.
            foreach (LcXref xref in docRt.Document.Xrefs)
            {
                xref.SetStatusForAll(fileInfo.Name, XrefStatus.Resolved);
            }
            EndExcute();
            Refresh();//重载外参时刷新界面
        }

        /// <summary>
        /// Unlike Reload, this does no StartExcute/EndExcute, sets no status and does not refresh
        /// the editors.
        /// </summary>
        public void ReloadAllXref()
        {
            //如果图中已有外部参照，每次打开图纸时刷新外部参照，以免找不到文件路径。
            foreach (LcXref xref in docRt.Document.Xrefs)
            {
                xref.Reload(docRt.Document);
            }

        }



        /// <summary>
        /// Sums ReferenceCited for the name over every definition; counts of 2, 0 and 1 give 3, and
        /// an empty Xrefs collection gives 0.
        /// </summary>
        public int Cited(LcXref fileInfo)
        {
            int result = 0;
            //统计外参图元使用此外参的数量
            foreach (LcXref xref in docRt.Document.Xrefs)
            {
                result += xref.ReferenceCited(fileInfo.Name);

            }
            return result;
        }

        /// <summary>
        /// Replaces each matching model-space reference with the elements that
        /// CollectAllRelatedElement returns for it, then detaches the given definition and every
        /// related name.
        /// </summary>
        public void Bind(LcXref fileinfo, bool isInsert = false)
        {
            if (fileinfo.FullFilePath == Path.GetFullPath(docRt.Document.FilePath))
            {
                commandCtrl.WriteInfo("错误: 可能循环参照到当前图形。 *无效*");
                return;
            }
            List<LcElement> elementsToRemove = new List<LcElement>();
            List<LcElement> elementsToInsert = new List<LcElement>();
            // The related-name set decides which references are expanded; references whose name is
            // outside it stay in place.
            HashSet<string> matchNames = LcXref.CollectAllRelatedName(fileinfo);
            foreach (LcElement element in docRt.Document.ModelSpace.Elements)
            {
                if (element is LcXrefRef && matchNames.Contains((element as LcXrefRef).Xref.Name))
                {
                    List<LcElement> cur = LcXrefRef.CollectAllRelatedElement(element as LcXrefRef);
                    elementsToRemove.Add(element);
                    elementsToInsert.AddRange(cur);
                }
            }
            // Removal runs before insertion and both run after the scan, so the loop never sees
            // the elements it adds.
            docRt.Document.ModelSpace.RemoveElements(elementsToRemove);
            docRt.Document.ModelSpace.InsertElements(elementsToInsert);
            docRt.Document.DetachXref(fileinfo);
            foreach (string xrefName in matchNames)
            {
                docRt.Document.DetachXrefByName(xrefName);
            }
            Refresh();
        }

        public async void ExecCreate(string[] args)
        {
            StartExcute("");
            docRt.Action.ClearSelects();

            // The dialog is created with this action as its argument and then shown.
            CurrentConfig = (IXrefConfig)AppRuntime.UISystem.CreateWindow("XrefConfigDlg", this);
            AppRuntime.UISystem.ShowWindow(CurrentConfig, null);
            EndExcute();

        }

        /// <summary>
        /// Runs up to three pick loops in order (insertion, scale, rotation), each only when its
        /// flag is set. Scale and rotation read the insertion point already stored, so this order
        /// matters. A picked point ends a loop, while a cancel or a null result jumps to FORCEOUT
        /// and skips Append.
        /// </summary>
        public async void ExecSelectParams(XrefFileInfo param)
        {
            StartAction();
            pointInputer = new PointInputer(docEditor);
            CurrentInfo = param;
            // The draft is built from the file but not attached; it supplies the type, the bitmap
            // size and the bounding box for the math and the preview.
            CurrentDraft = LcXref.CreateFromFile(
                docRt.Document, param.FilePath, param.IsOverlay);
            CurrentBox = CurrentDraft.BoundingBox.Clone();


            while (param.SelectInsert)
            {
                CurrentSelect = SelectParamOnScreen.Insertion;
                var step = CreateMethods[0].Steps[0];
                var result = await pointInputer.Execute(step.Options);
                if (pointInputer.isCancelled)
                {
                    Cancel();
                    goto FORCEOUT;
                }
                if (result == null)
                {
                    Cancel();
                    goto FORCEOUT;
                }
                if (result.ValueX != null)
                {
                    var p = (Vector2)result.ValueX;
                    param.InsertionX = p.X;
                    param.InsertionY = p.Y;
                    break;

                }
                // A non-point answer whose option text is not an integer prints an invalid-point
                // message; either way the loop prompts again.
                if (!int.TryParse(result.Option, out int cancel))
                {
                    commandCenter.WriteInfo("点无效。");
                }
            }

            while (param.SelectScale)
            {
                CurrentSelect = SelectParamOnScreen.Scale;
                var step = CreateMethods[1].Steps[0];
                var result = await pointInputer.Execute(step.Options);
                if (pointInputer.isCancelled)
                {
                    Cancel();
                    goto FORCEOUT;
                }
                if (result == null)
                {
                    Cancel();
                    goto FORCEOUT;
                }
                if (result.ValueX != null)
                {
                    Vector2 pInsert = new(param.InsertionX, param.InsertionY);
                    var p = (Vector2)result.ValueX;

                    double ex, ey, c1, c2, newScaleX, newScaleY;
                    // Bitmaps scale uniformly by the larger absolute ratio. With a 200x100 image
                    // inserted at (0,0) and a pick at (100,80), the ratios are 0.5 and 0.8, so
                    // ScaleX, ScaleY and ScaleZ all become 0.8.
                    if (CurrentDraft.xrefType == XrefType.BitMap)
                    {
                        ex = CurrentDraft.xrefBitMap.Width;
                        ey = CurrentDraft.xrefBitMap.Height;
                        c1 = CurrentInfo.InsertionX;
                        c2 = CurrentInfo.InsertionY;

                        // x缩放
                        var sx1 = (p.X - c1) / ex;
                        // y缩放
                        var sy1 = (p.Y - c2) / ey;
                        // 只选择绝对值较大的进行缩放
                        var finals1 = Math.Max(Math.Abs(sx1), Math.Abs(sy1));
                        CurrentInfo.ScaleX = finals1;
                        CurrentInfo.ScaleY = finals1;
                        CurrentInfo.ScaleZ = finals1;

                    }
                    else if (CurrentDraft.xrefType == XrefType.DwgFile ||
                        CurrentDraft.xrefType == XrefType.MainFile)
                    {
                        // Drawings scale per axis with signs kept. A 50x20 box inserted at (10,10)
                        // with a pick at (60,0) gives ScaleX 1 and ScaleY -0.5; ScaleZ is left
                        // unchanged.
                        double x1 = CurrentInfo.InsertionX, y1 = CurrentInfo.InsertionY;
                        // x缩放
                        var sx1 = (p.X - x1) / CurrentBox.Width;
                        // y缩放
                        var sy1 = (p.Y - y1) / CurrentBox.Height;

                        CurrentInfo.ScaleX = sx1;
                        CurrentInfo.ScaleY = sy1;

                    }
                    break;

                }
                if (!int.TryParse(result.Option, out int cancel))
                {
                    commandCenter.WriteInfo("点无效。");
                }
            }

            while (param.SelectRotate)
            {
                CurrentSelect = SelectParamOnScreen.Rotation;

                var step = CreateMethods[2].Steps[0];
                var result = await pointInputer.Execute(step.Options);
                if (pointInputer.isCancelled)
                {
                    Cancel();
                    goto FORCEOUT;
                }
                if (result == null)
                {
                    Cancel();
                    goto FORCEOUT;
                }
                if (result.ValueX != null)
                {
                    Vector2 pInsert = new(param.InsertionX, param.InsertionY);
                    var p = (Vector2)result.ValueX;
                    double rotate;
                    double ex, ey, c1, c2, sx, sy,
                        rotateRadin;
                    if (CurrentDraft.xrefType == XrefType.BitMap)
                    {
                        ex = CurrentDraft.xrefBitMap.Width;
                        ey = CurrentDraft.xrefBitMap.Height;
                        c1 = CurrentInfo.InsertionX;
                        c2 = CurrentInfo.InsertionY;
                        sx = CurrentInfo.ScaleX;
                        sy = CurrentInfo.ScaleY;
                        // The angle runs from the positive x direction at the insertion point to
                        // the pick. When the pick lies below the insertion point, the result is
                        // replaced by 2π minus itself, so a raw angle of π/2 for a point straight
                        // below becomes 3π/2.
                        rotateRadin = Line2d.AngleToInRadian(new Vector2(c1, c2), new Vector2(c1 + 10, c2),
                            new Vector2(c1, c2), p);
                        rotate = rotateRadin;
                        if (p.Y < c2)
                        {
                            rotate = 2 * Math.PI - rotateRadin;
                        }
                        CurrentInfo.Rotation = rotate;
                    }
                    else if (CurrentDraft.xrefType == XrefType.DwgFile ||
                        CurrentDraft.xrefType == XrefType.MainFile)
                    {
                        // Same angle rule as the bitmap branch; the two branches differ only in
                        // where the width and height come from.
                        ex = CurrentBox.Width;
                        ey = CurrentBox.Height;
                        c1 = CurrentInfo.InsertionX;
                        c2 = CurrentInfo.InsertionY;
                        sx = CurrentInfo.ScaleX;
                        sy = CurrentInfo.ScaleY;
                        rotateRadin = Line2d.AngleToInRadian(new Vector2(c1, c2),
                            new Vector2(c1 + 10, c2),
                            new Vector2(c1, c2), p);
                        rotate = rotateRadin;
                        if (p.Y < c2)//鼠标位于x轴下方时，旋转角度转置
                        {
                            rotate = 2 * Math.PI - rotateRadin;
                        }
                        CurrentInfo.Rotation = rotate;
                    }

                    break;

                }
                if (!int.TryParse(result.Option, out int cancel))
                {
                    commandCenter.WriteInfo("点无效。");
                }
            }

            // Reached only when every enabled loop ended with a point.
            if (CurrentConfig != null)
            {
                CurrentConfig.Append();
            }
            // Both success and cancel arrive here, so the preview state is reset and EndAction
            // runs in either case.
            FORCEOUT:
            CurrentSelect = SelectParamOnScreen.None;
            EndAction();

        }

        /// <summary>
        /// Draws every draft element with the info's transform combined with the inverse of the
        /// current UCS (inverse on the left); a default Matrix3 is used when no UCS is set. It
        /// needs CurrentInfo and CurrentDraft to be set and does not check them.
        /// </summary>
        public void DrawMainFile(LcCanvas2d canvas)
        {
            Matrix3 inUCS = vportRt.CurrUcs?.InverseMatrix;
            if (inUCS == null)
            {
                inUCS = new Matrix3();
            }
            Matrix3 final = CurrentInfo.MakeMatrix();
            Matrix3 finalMatrix = inUCS * final;

            foreach (LcElement element in CurrentDraft.Elements)
            {
                (element.RtAction as ElementAction).SetViewport(vportRt).Draw(
                    canvas, element, finalMatrix
                    );
            }
        }



        /// <param name="singleScale">单方向绘制</param>
        public void DrawScaleBound(LcCanvas2d canvas, Vector2 mp, bool singleScale)
        {
            ThreeJs4Net.LcPaint paint = new ThreeJs4Net.LcPaint();
            paint.Color = Color.Lime;

            var ex = CurrentBox.Width;
            var ey = CurrentBox.Height;
            var c1 = CurrentInfo.InsertionX;
            var c2 = CurrentInfo.InsertionY;
            // Ratios of the cursor offset from the insertion point to the box extents. With a
            // 200x100 box at (0,0), cursor (100,80) and singleScale, both become 0.8 and the
            // rectangle is 160x80; without singleScale it is 100x80.
            var sx = (mp.X - c1) / ex;
            var sy = (mp.Y - c2) / ey;

            if (singleScale)
            {
                var s = Math.Max(Math.Abs(sx), Math.Abs(sy));
                sx = sy = s;
            }
            canvas.DrawRect(paint, c1, c2, ex * sx, ey * sy);
        }
        /// <summary>
        /// Builds the unrotated rectangle from the insertion point and the scaled box extents, then
        /// rotates it about the insertion point using the same below-axis angle rule as
        /// ExecSelectParams.
        /// </summary>
        public void DrawRotateBound(LcCanvas2d canvas, Vector2 mp)
        {
            ThreeJs4Net.LcPaint paint = new ThreeJs4Net.LcPaint();
            paint.Color = Color.Lime;
            var ex = CurrentBox.Width;
            var ey = CurrentBox.Height;
            var c1 = CurrentInfo.InsertionX;
            var c2 = CurrentInfo.InsertionY;
            var sx = CurrentInfo.ScaleX;
            var sy = CurrentInfo.ScaleY;
            var rotateRadin = Line2d.AngleToInRadian(new Vector2(c1, c2), new Vector2(c1 + 10, c2),
                new Vector2(c1, c2), mp);
            var rotate = rotateRadin;
            if (mp.Y < c2)//鼠标位于x轴下方时，旋转角度转置
            {
                rotate = 2 * Math.PI - rotateRadin;
            }
            Rect2d rect = new(new Vector2(c1, c2), new Vector2(c1 + ex * sx, c2 + ey * sy));
            Matrix3 matrix3 = Matrix3.RotateInRadian(rotate, new Vector2(c1, c2));
            canvas.DrawCurve(paint, rect, matrix3);
        }

        public override void DrawTemp(LcCanvas2d canvas)
        {
            if (CurrentSelect == SelectParamOnScreen.None) return;
            if (CurrentInfo == null) return;
            // No preview is drawn unless a pick is in progress and the draft is Resolved.
            if (CurrentDraft == null || CurrentDraft.xrefStatus != XrefStatus.Resolved) return;
            Vector2 mp = pointInputer?.InputP;
            // Insertion picks draw nothing here; only scale and rotation have a preview.
            if (CurrentSelect == SelectParamOnScreen.Scale)
            {
                bool singleScale = false;
                // Bitmaps preview uniform scale and drawings preview per-axis scale; any other
                // type draws nothing.
                if (CurrentDraft.xrefType == XrefType.BitMap)
                {
                    singleScale = true;
                }
                else if (CurrentDraft.xrefType == XrefType.DwgFile ||
                 CurrentDraft.xrefType == XrefType.MainFile)
                {
                    singleScale = false;
                }
                else
                {
                    return;
                }

                DrawScaleBound(canvas, mp, singleScale);
            }
            else if (CurrentSelect == SelectParamOnScreen.Rotation)
            {
                // Rotation preview is limited to the same three types that the pick loop handles.
                if (CurrentDraft.xrefType != XrefType.BitMap && CurrentDraft.xrefType != XrefType.DwgFile && CurrentDraft.xrefType != XrefType.MainFile)
                {
                    return;
                }
                DrawRotateBound(canvas, mp);
            }
        }
    }
}
