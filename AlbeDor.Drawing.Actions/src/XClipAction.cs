/*
 * Runs an interactive clipping command on block references. The user picks block references, may
 * be asked whether existing clip boundaries should be replaced, and then enters boundary points
 * until G or R is typed. ExecCreate drives these three prompts in order, gathering its state in
 * BlockRefs, ClearBoundary, BoundaryPoints and IsInvertBoundary. When the boundary is accepted,
 * MakePolylineSegments turns the points into a closed ring of lines, which becomes the ClipRegion
 * of each chosen block. While points are being entered, DrawTemp reads the same BoundaryPoints and
 * the point inputer's current position to preview the outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using AlbeDor.Core.Elements;

namespace AlbeDor.Drawing.Actions
{
    public class XClipAction : ElementAction
    {
        public static string CommandName = "XCLIP";
        /// <summary>
        /// ExecCreate reads these steps by position: 0 for selection, 1 for the replace-boundary
        /// question and 2 for boundary points. Their order must stay as listed.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[] { new LcCreateMethod() { Name = "XClip", Description = "裁剪",
            Steps = new LcCreateStep[]
            {
                new LcCreateStep(){Name = "SpecifyEntities", Options = "XCLip 指定裁剪对象，ENTRY结束: "},
                new LcCreateStep(){Name = "SpecifyEntities", Options = "XCLip 是否删除旧边界【Y/N】: " },
                new LcCreateStep(){Name = "SpecifyBoundary", Options = "XCLip 指定裁剪边界，输入G结束，输入R保存反转边界: " }
            }                        
        } };

        /// <summary>
        /// Selected block references, without duplicates. The first loop fills this list, and the
        /// blocks are clipped after the boundary loop.
        /// </summary>
        List<LcBlockRef> BlockRefs = new List<LcBlockRef>();
        /// <summary>
        /// Boundary vertices in input order. DrawTemp previews them and MakePolylineSegments closes
        /// them into a ring.
        /// </summary>
        List<Vector2> BoundaryPoints = new List<Vector2>();
        /// <summary>
        /// Set to true when the boundary is finished with R, and passed to each new ClipRegion.
        /// </summary>
        bool IsInvertBoundary;

        /// <summary>
        /// Both inputers are created at the start of ExecCreate and set to null in its finally
        /// block, so DrawTemp reads the point inputer with a null-conditional access.
        /// </summary>
        ElementSelectInputer ElementSetInputer;
        PointInputer PointInputer;
        bool ClearBoundary;      //是清空裁剪边界 

        public XClipAction() { }
        public XClipAction(IDocumentEditor docRt) : base(docRt) { }

        /// <summary>
        /// Removes the preview drawer and ends creation. ExecCreate calls this on cancelled or null
        /// input before returning.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            vportRt.SetCreateDrawer(null);
            EndCreating();
        }
        public async void ExecCreate(string[] args = null)
        {
            // StartCreating is awaited before the inputers are built.
            await StartCreating();

            ElementSetInputer = new ElementSelectInputer(docEditor);
            PointInputer = new PointInputer(docEditor);
            try
            {
                LcCreateMethod curMethod = CreateMethods[0];
                // Resets the lists and the flag so that state left from an earlier run of the same
                // action is not reused.
                BlockRefs.Clear();
                BoundaryPoints.Clear();
                ClearBoundary = false;
                while (true)
                {
                    LcCreateStep curStep = curMethod.Steps[0];
                    InputResult ir = await ElementSetInputer.Execute(curStep.Options);
                    if (ir == null || ir.IsCancelled)
                    {
                        Cancel();
                        return;
                    }
                    // Without a value, any option that does not parse as an integer reports an
                    // invalid point, and the prompt repeats.
                    if (ir.ValueX == null)
                    {
                        if (!int.TryParse(ir.Option, out _))
                        {
                            commandCenter.WriteInfo("点无效。");
                        }
                    }
                    else if (ir.Option != null && ir.Option == "")
                    {
                        // An empty option that comes with a value ends selection. If nothing has
                        // been collected yet, a message is written and the prompt repeats.
                        if (BlockRefs.Count > 0)
                        {
                            // The replace question is asked only when at least one selected block
                            // already has a clip region.
                            bool hasclip = false;
                            foreach (LcBlockRef b in BlockRefs)
                            {
                                if (b.ClipRegion != null)
                                {
                                    hasclip = true;
                                    break;
                                }
                            }
                            if (hasclip)
                            {
                                //如果已经添加了裁剪边界，询问是否删除
                                while (true)
                                {
                                    LcCreateStep cs = curMethod.Steps[1];
                                    InputResult iri = await PointInputer.Execute(cs.Options);
                                    if (iri.IsCancelled)
                                    {
                                        Cancel();
                                        return;
                                    }
                                    if (iri == null)
                                    {
                                        Cancel();
                                        return;
                                    }
                                    // Only Y or N, in either case, leaves this loop. Other answers
                                    // and points ask again.
                                    if (iri.ValueX == null)
                                    {
                                        if (iri.Option != null)
                                        {
                                            if (iri.Option.ToUpper() == "Y")
                                            {
                                                ClearBoundary = true;
                                                break;
                                            }
                                            else if (iri.Option.ToUpper() == "N")
                                            {
                                                ClearBoundary = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            // Leaves the selection loop whether or not the question was asked.
                            break;
                        }
                        else
                        {
                            commandCenter.WriteInfo("没有选择任何元素，请重新选择。");
                        }
                    }
                    else
                    {
                        List<LcElement> eles = (List<LcElement>)ir.ValueX;
                        if (eles != null)
                        {
                            foreach (LcElement e in eles)
                            {
                                // Only LcBlockRef elements not already collected are added. Other
                                // element types are skipped without a message.
                                if (!BlockRefs.Contains<LcElement>(e) && e is LcBlockRef)
                                {
                                    commandCenter.WriteInfo("元素添加。");
                                    BlockRefs.Add(e as LcBlockRef);
                                }
                            }
                            // Returns to the selection prompt so that more elements can be added.
                            continue;
                        }
                        commandCenter.WriteInfo("元素无效。");
                    }

                }


                while (true)
                {
                    LcCreateStep curStep = curMethod.Steps[2];
                    InputResult ir = await PointInputer.Execute(curStep.Options);
                    if (ir.IsCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (ir == null)
                    {
                        Cancel();
                        return;
                    }
                    if (ir.ValueX == null)
                    {
                        if (ir.Option != null)
                        {
                            if (ir.Option.ToUpper() == "G" || ir.Option.ToUpper() == "R")
                            {
                                // At least three points are needed. With fewer, G or R reports an
                                // invalid boundary and input continues.
                                if (BoundaryPoints.Count > 2)
                                {
                                    if (ir.Option.ToUpper() == "R")
                                    {
                                        IsInvertBoundary = true;
                                    }
                                    else
                                    {
                                        IsInvertBoundary = false;
                                    }
                                    commandCenter.WriteInfo("边界添加。");
                                    break;
                                }
                                commandCenter.WriteInfo("无效边界，请重选。");
                            }
                            continue;

                        }
                    }
                    else
                    {
                        // A point value is appended as the next boundary vertex.
                        Vector2 v = (Vector2)ir.ValueX;
                        BoundaryPoints.Add(v);
                        commandCenter.WriteInfo("边界点添加。");
                    }
                }

                // A block gets the new region if it had none, or if the user answered Y. With N,
                // blocks that are already clipped keep their old region. Each block receives its
                // own Polyline2d built from the same points.
                foreach (LcBlockRef b in BlockRefs)
                {
                    if (b.ClipRegion == null || ClearBoundary)
                    {
                        Polyline2d pl = new Polyline2d();
                        pl.Curve2ds = MakePolylineSegments(BoundaryPoints);
                        b.ClipRegion = new ClipRegion(pl, IsInvertBoundary);
                        b.IsClipOn = true;
                    }
                }
            }
            finally
            {
                this.ElementSetInputer = null;
                this.PointInputer = null;
                EndCreating();
            }
        }


        /// <summary>
        /// Builds one Line2d per point, from each point to the next, and the modulo wraps the last
        /// point to the first so the ring is closed. For A, B, C this gives A-B, B-C and C-A. A
        /// single point yields one segment from that point to itself, and an empty list yields no
        /// segments.
        /// </summary>
        public static List<Curve2d> MakePolylineSegments(List<Vector2> points)
        {
            List<Curve2d> segments = new List<Curve2d>();
            if (points.Count == 0) return segments;
            int j = 0;
            for (int i = 0; i < points.Count; i++)
            {
                // New Vector2 instances are made from the coordinates instead of reusing the list
                // entries.
                Vector2 vt0 = new Vector2(points[i].X, points[i].Y);
                j = (i + 1) % points.Count;
                Vector2 vt1 = new Vector2(points[j].X, points[j].Y);

                segments.Add(new Line2d(vt0, vt1));
            }

            return segments;
        }
        /// <summary>
        /// Previews the boundary with the cursor position as a tentative next vertex. For points A,
        /// B, C and cursor P it draws A-B and B-C, then A-P and C-P, showing the ring that would
        /// result if P were added.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            if(BoundaryPoints.Count == 0)return;
            LcPaint p = LcPaint.Default;
            Vector2 tmpP = PointInputer?.InputP;
            // With only one point, just the rubber-band line to the cursor is drawn.
            if(BoundaryPoints.Count == 1)
            {               
                canvas.DrawLine(p, BoundaryPoints[0], tmpP);
                return;
            }
            for (int i = 1; i < BoundaryPoints.Count; i++)
            {
                Vector2 vt0 = BoundaryPoints[i - 1];
                Vector2 vt1 = BoundaryPoints[i];
                canvas.DrawLine(p, vt0, vt1);

            }
            canvas.DrawLine(p, BoundaryPoints[0], tmpP);
            canvas.DrawLine(p, BoundaryPoints.Last(), tmpP);
        }
    }
}
