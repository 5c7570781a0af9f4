/*
 * Creates void elements embedded in a host element and draws them in 2D. Both create commands take
 * the host from the first selected IEmbed element or ask the user to pick one, then run a
 * PolyLineAction to draw a rectangle whose polyline is cloned as the void's outline. The plain
 * command fixes the height at 200, while the vertical command also reads a height and a bottom as
 * numbers. The void is linked to the host through an EmbedAssociation and inserted into the active
 * element set, and the temporary rectangle is removed at the end. Initialize registers a shared
 * instance as the action for the VoidElement type.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.Action
{
    class VoidElementAction : DirectComponentAction
    {
        PointInputer pointInputer;
        ElementSetInputer eleInputer;
        CmdTextInputer cmdTextInputer;
        bool IsVertical = false;
        internal VoidElementAction() { }
        internal VoidElementAction(IDocumentEditor docEditor) : base(docEditor) { }

        public static void Initialize()
        {
            // TryAdd keeps any action already registered for this type, so calling Initialize
            // again does not replace it.
            LcDocument.ElementActions.TryAdd(BuiltinElementType.VoidElement, new VoidElementAction());
        }

        public async void ExecCreate(string[] args = null)
        {
            StartCreating();
            LcPolyLine outLoop = null;
            PolyLineAction plAc = new PolyLineAction(docEditor);
            commandCtrl.WriteInfo("绘制洞口轮廓中...");
            var doc = this.docRt.Document;
            // Reusing the current selection skips the pick prompt; only IEmbed elements qualify as
            // hosts.
            var hostEle = docRt.Action.SelectedElements.FirstOrDefault(e => e is IEmbed) as IEmbed;
            if (hostEle == null)
            {
                var eleInputer = new ElementInputerOnce(docEditor);
                var inputResult = await eleInputer.Execute("选中元素进行开洞");
                if (eleInputer.isCancelled || inputResult == null || !(inputResult.ValueX is IEmbed))
                    goto endCmd;
                hostEle = inputResult.ValueX as IEmbed;
            }

            await plAc.StartCreating();
            // When the awaited rectangle input yields false, no void is created and only the
            // cleanup runs.
            if (await plAc.OtherActionCreatingRect(true))
            {
                outLoop = plAc.CurrentPoly;
                var voidEle = new LcVoidElement(new LcVoidElementDef());
                voidEle.Initilize(doc);
                // The outline is cloned so the void keeps its own geometry after the drawn
                // polyline is removed at endCmd.
                voidEle.Outloop = outLoop.PolyLine.Clone() as AlbeDor.MathLib.Polyline2d;
                voidEle.WorkPlane = new AlbeDor.MathLib.WorkPlane();
                voidEle.Height = 200;
                var emb = new EmbedAssociation();
                emb.Host = hostEle;
                emb.Embed = voidEle;
                (hostEle as LcElement).OnPropertyChangedBefore("EmbedAssociations", hostEle.EmbedAssociations, hostEle.EmbedAssociations);
                emb.Associat();
                (hostEle as LcElement).OnPropertyChangedAfter("EmbedAssociations", hostEle.EmbedAssociations, hostEle.EmbedAssociations);
                vportRt.ActiveElementSet.InsertElement(voidEle);
            }

        endCmd:
            if (outLoop != null)
                vportRt.ActiveElementSet.RemoveElement(outLoop);
            pointInputer = null;
            plAc.EndCreating();
            EndCreating();
        }

        public async void ExecVerticalCreate(string[] args = null)
        {
            StartCreating();
            LcPolyLine outLoop = null;
            PolyLineAction plAc = new PolyLineAction(docEditor);
            cmdTextInputer = new CmdTextInputer(docEditor);
            commandCtrl.WriteInfo("绘制洞口轮廓中...");
            var doc = this.docRt.Document;
            var hostEle = docRt.Action.SelectedElements.FirstOrDefault(e => e is IEmbed) as IEmbed;
            if (hostEle == null)
            {
                var eleInputer = new ElementInputerOnce(docEditor);
                var inputResult = await eleInputer.Execute("选中元素进行开洞");
                if (inputResult == null || inputResult.IsCancelled || !(inputResult.ValueX is IEmbed))
                    goto endCmd;
                hostEle = inputResult.ValueX as IEmbed;
            }

            await plAc.StartCreating();
            if (await plAc.OtherActionCreatingRect(true))
            {
                outLoop = plAc.CurrentPoly;
                // 输入洞口高度
                var inputResult = await cmdTextInputer.Execute("请输入洞口高度");
                // Non-numeric text fails TryParse and ends the command just like a cancel;
                // entering 1200 gives a height of 1200.
                if (cmdTextInputer.isCancelled || inputResult?.ValueX == null || !double.TryParse(inputResult.ValueX, out double height))
                    goto endCmd;
                // 输入洞口底高度
                inputResult = await cmdTextInputer.Execute("请输入洞口底高度");
                if (cmdTextInputer.isCancelled || inputResult?.ValueX == null || !double.TryParse(inputResult.ValueX, out double bottom))
                    goto endCmd;

                var voidEle = new LcVoidElement(new LcVoidElementDef());
                voidEle.Initilize(doc);
                voidEle.Outloop = outLoop.PolyLine.Clone() as AlbeDor.MathLib.Polyline2d;
                voidEle.WorkPlane = new AlbeDor.MathLib.WorkPlane();
                voidEle.VoidType = VoidTypeEnum.Vertical;  // 默认垂直开洞
                voidEle.Height = height;
                voidEle.Bottom = bottom;

                var emb = new EmbedAssociation();
                emb.Host = hostEle;
                emb.Embed = voidEle;
                (hostEle as LcElement).OnPropertyChangedBefore("EmbedAssociations", hostEle.EmbedAssociations, hostEle.EmbedAssociations);
                emb.Associat();
                (hostEle as LcElement).OnPropertyChangedAfter("EmbedAssociations", hostEle.EmbedAssociations, hostEle.EmbedAssociations);
                vportRt.ActiveElementSet.InsertElement(voidEle);
            }

        endCmd:
            if (outLoop != null)
                vportRt.ActiveElementSet.RemoveElement(outLoop);
            pointInputer = null;
            cmdTextInputer = null;
            plAc.EndCreating();
            EndCreating();
        }

        public override void Draw(LcCanvas2d canvas, AlbeDor.Core.LcElement element, Matrix3 matrix)
        {
            var voidEle = element as AlbeDor.Core.Elements.LcVoidElement;

            var paint = new LcPaint() { Color=Color.LightGray};
            canvas.DrawCurve(paint, voidEle.Outloop, matrix);
            // The arrow runs from the outline's lower-left bound through a quarter-width,
            // three-quarter-height point to the upper-right; a 400 by 800 outline with min
            // (100,50) gives (100,50), (200,650), (500,850).
            var bound = new Box2(null, null).ExpandByPoints(voidEle.Outloop.GetPoints());
            var min = bound.Min; 
            var width = bound.Width; 
            var height = bound.Height;
            var arrow = new PointLine2d(new System.Collections.Generic.List<Vector2>() { new Vector2(0, 0), new Vector2(width * 0.25, height * 0.75), new Vector2(width, height) });
            arrow.Translate(min);
            canvas.DrawCurve(paint, arrow, matrix);
        }

        public override void Draw(LcCanvas2d canvas, AlbeDor.Core.LcElement element, Vector2 offset)
        {
            // The offset becomes a translation matrix so both overloads share one drawing path.
            Draw(canvas, element, new Matrix3().MakeTranslation(offset.X,offset.Y));
        }

        public override AlbeDor.Drawing.ControlGrip[] GetControlGrips(AlbeDor.Core.LcElement element)
        {
            return base.GetControlGrips(element);
        }
    }
}
