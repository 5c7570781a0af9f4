/*
 * Handles DirectComponent elements on top of the inherited component-instance behavior. Drawing
 * uses the shared default component drawing. The grip list is the inherited grips plus a circular
 * Center grip at the bounding-box center. Center drags are handled here by recording the cursor
 * and translating on release; any other grip goes to the inherited handlers. The recorded grip
 * name decides which path DrawDragGrip takes.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class DirectComponentAction : ComponentInstance2dAction
    {
        private List<Vector2> points;
        private Vector2 originPoint { get; set; }
        private Vector2 thruPoint { get; set; }
        private PointInputer inputer { get; set; }

        internal static void Initilize()
        {
            // Registers one shared instance as ElementActions.DirectComponent and in the
            // document's action table.
            ElementActions.DirectComponent = new DirectComponentAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DirectComponent, ElementActions.DirectComponent);
        }
        protected DirectComponentAction() { }

        public DirectComponentAction(IDocumentEditor docEditor) : base(docEditor) { }

        public override void Draw(ThreeJs4Net.LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            DrawComDefault(canvas,this,vportRt, element as IComponentInstance, matrix);
        }

        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var dirCom = element as DirectComponent;
            List<ControlGrip> grips = new List<ControlGrip>();
            var basePts = base.GetControlGrips(element);
            if (basePts != null)
            {
                grips.AddRange(basePts);
            }
            var center = dirCom.BoundingBox.Center;
            grips.Add(new ControlGrip() { Element = element, Position = center, Name = "Center", Shape = GripShape.Circle });
            return grips.ToArray();
        }

        public override ViewportEditingObject GetInstanceEditObj(IComponentInstance com)
        {
            return base.GetInstanceEditObj(com);
        }

        private string _gripName;
        private Vector2 _position;
        private DirectComponent _dirCom;

        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var dirCom = element as DirectComponent;
            // Non-center grips clear _dirCom and leave the whole drag to the base handler.
            if (grip.Name != "Center")
            {
                _gripName = grip.Name;
                _dirCom = null;
                base.SetDragGrip(element, grip, position, isEnd);
                return;
            }
            _dirCom = dirCom;
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                // On release the component moves so its box center lands on the cursor, and
                // _dirCom is cleared so no further preview is drawn.
                dirCom.Translate(position - dirCom.BoundingBox.Center);
                _dirCom = null;
            }
        }

        public override void DrawDragGrip(ThreeJs4Net.LcCanvas2d canvas)
        {
            if (_gripName != null && _gripName != "Center")
            {
                base.DrawDragGrip(canvas);
                return;
            }
            if(_dirCom==null) return;

            // The preview draws the component shifted by cursor minus center, the same move the
            // release will apply.
            var vec = _position-_dirCom.BoundingBox.Center;

            Draw(canvas,_dirCom, vec);
        }
    }
}
