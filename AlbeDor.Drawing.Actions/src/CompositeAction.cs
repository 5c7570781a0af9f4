/*
 * Handles LcComposite elements by passing every drawing and creation call to each member's own
 * runtime action, with the same canvas, offset, matrix, base point or scale. The composite draws
 * nothing of its own. It is moved through one Center grip. SetDragGrip stores the cursor while
 * dragging, DrawDragGrip previews the members at that offset, and the final SetDragGrip call
 * translates the composite. ExecCreate inserts a new composite into model space.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Collections.Generic;

namespace AlbeDor.Drawing.Actions
{
    public class CompositeAction : ElementAction
    {
        /// <summary>
        /// Registers one shared instance both as ElementActions.Composite and in the document's
        /// action table under BuiltinElementType.Composite.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.Composite = new CompositeAction();
            LcDocument.ElementActions.Add(BuiltinElementType.Composite, ElementActions.Composite);
        }

        public CompositeAction() { }
        public CompositeAction(IDocumentEditor docEditor) : base(docEditor) { }

        public override void Draw(ThreeJs4Net.LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            // Each member is drawn by the action held in its RtAction, so members of different
            // element types each draw in their own way inside one composite.
            var com = element as LcComposite;
            foreach (var item in com.GetMembers())
            {
                var acion = item.RtAction as ElementAction;
                acion.SetViewport(vportRt).Draw(canvas,item, offset);
            }
        }

        public override void Draw(ThreeJs4Net.LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var com = element as LcComposite;
            foreach (var item in com.GetMembers())
            {
                var acion = item.RtAction as ElementAction;     
            // As in the offset overload, each member's action gets this action's viewport before
            // drawing, because member actions are shared and may carry another viewport.
            acion.SetViewport(vportRt).Draw(canvas,item, matrix);
            }
        }
        
        /// <summary>
        /// Creation is delegated member by member, and each member action decides what to copy and
        /// insert.
        /// </summary>
        public override void CreateElement(LcElement element, Matrix3 matrix)
        {
            var com = element as LcComposite;
            foreach (var item in com.GetMembers())
            {
                var acion = item.RtAction as ElementAction;
                acion.CreateElement(item, matrix);
            }
        }       
        public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
        {
            var com = element as LcComposite;
            foreach (var item in com.GetMembers())
            {
                var acion = item.RtAction as ElementAction;
                acion.CreateElement(item,basePoint, scaleFactor);
            }
        }

        public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
        {
            var com = element as LcComposite;
            foreach (var item in com.GetMembers())
            {
                var acion = item.RtAction as ElementAction;
                acion.CreateElement(item, basePoint, scaleVector);
            }
        }

        public void ExecCreate(string[] args)
        {
            // With no arguments the count is two; a non-numeric first argument makes int.Parse
            // throw before anything is inserted.
            int count = 2;
            if (args.Length > 0) { count = int.Parse(args[0]); }

            var doc = docRt.Document;
            var circle = new LcComposite(count);
            circle.Initilize(doc);
            doc.ModelSpace.InsertElement(circle);
        }
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var com = element as LcComposite;

            List<ControlGrip> grips = new List<ControlGrip>();
            // The single grip sits at the bounding-box center, so it follows the composite
            // wherever its members are.
            ControlGrip grip = new ControlGrip()
            {
                Element = com,
                Name = "Center",
                Position = com.BoundingBox.Center,
            };
            grips.Add(grip);

            return grips.ToArray();
        }
        private string _gripName;
        private Vector2 _position;
        private Vector2 _endDrag;
        private LcComposite _com;

        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            // Drag state is kept in fields across calls. Calls with isEnd false only record the
            // grip and cursor, and the call with isEnd true applies the move.
            _com = element as LcComposite;
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                if(grip.Name== "Center")
                {
                    // Translating by cursor minus center puts the box center under the release
                    // point. For example, center (10,10) released at (15,12) moves every member by
                    // (5,2).
                    var vec = position - _com.BoundingBox.Center;
                    _com.Translate(vec);
                }
            }
        }

        public override void DrawDragGrip(ThreeJs4Net.LcCanvas2d canvas)
        {
            if(_com==null) return;

            // The preview draws the members shifted by the same vector the release would apply,
            // without changing the elements.
            var vec = _position-_com.BoundingBox.Center;
            foreach (var item in _com.GetMembers())
            {
                var acion = item.RtAction as ElementAction;
                acion.Draw(canvas, item,vec);
            }
        }
    }
}
