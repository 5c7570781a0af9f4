/*
 * Base for draggable handles in the 3D view. Each grip wraps a render object linked to a
 * ModelObject, and subclasses supply what begin, move and end do. The public BeginDrag, MoveDrag
 * and EndDrag wrap those hooks with shared steps: drag colouring after begin, saving the previous
 * position before each move, and restoring the resting look after end. Two static materials, sky
 * blue at rest and yellow while dragging, are created once and shared by all grips.
 */
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 模型控制柄类
    /// </summary>
    public abstract class ModelGrip
    {
        /// <summary>
        /// A single shared instance: every single-mesh grip at rest points to it.
        /// </summary>
        internal static MeshBasicMaterial RenderMaterial;//不可被拾取的网格
        internal static MeshBasicMaterial DragMaterial;//不可被拾取的网格
        public required string Name { get; set; }
        public required string HoverTip { get; set; }
        public required ModelObject ModelObj { get; set; }
        /// <summary>
        /// Position is the live position vector of RenderObj, so the constructors' Copy moves the
        /// object itself; RenderObj must be set first.
        /// </summary>
        public Vector3 Position => RenderObj.position;
        public Vector3 PrePosition { get; set; } //拖拽过程中前一个位置,在cancel结束拉伸后，恢复到pre位置

        public Object3D RenderObj { get; protected set; }
        public Vector2 MouseDownPosition { get; set; }

        public IDocument3dEditorControl DEditorControl { get; set; }
        /// <summary>
        /// 取消拖曳的事件
        /// </summary>
        public Action OnCancelDragging;
        /// <summary>
        /// 结束拖曳的事件
        /// </summary>
        public Action<object> OnEndDragDragging;

        static ModelGrip()
        {

            RenderMaterial = new MeshBasicMaterial()
            {
                color = Color.SkyBlue
            };
            DragMaterial = new MeshBasicMaterial()
            {
                color = Color.Yellow
            };
        }

        public ModelGrip(Vector3 position, BufferGeometry geo)
        {
            RenderObj = new Mesh(geo, RenderMaterial);
            this.Position.Copy(position);
        }
        public ModelGrip(Vector3 position, Object3D model)
        {
            RenderObj = model;
            this.Position.Copy(position);
        }
        /// <summary>
        /// Leaves RenderObj null; a subclass must set it before Position or the drag methods are
        /// used.
        /// </summary>
        public ModelGrip() { }
        public void BeginDrag(Raycaster raycaster, Vector3 dragPoint, Group tempScene)
        {
            OnBeginDrag(raycaster, dragPoint, tempScene);
            SetDragStyle(raycaster, dragPoint);
        }

        public void MoveDrag(Raycaster raycaster, Group tempScene)
        {
            // Cloned before the subclass moves the grip, so PrePosition holds where the grip was
            // before this move step.
            this.PrePosition = this.Position.Clone();
            OnMoveDrag(raycaster, tempScene);
        }
        public void EndDrag(Raycaster raycaster, bool isCancelled)
        {
            OnEndDrag(raycaster, isCancelled);
            RecoverStyle(raycaster);
        }
        /// <summary>
        /// 开始拖拽
        /// </summary>
        protected abstract void OnBeginDrag(Raycaster raycaster, Vector3 dragPoint, Group tempScene);
        /// <summary>
        /// 移动拖拽
        /// </summary>
        protected abstract void OnMoveDrag(Raycaster raycaster, Group tempScene);
        /// <summary>
        /// 结束拖拽
        /// </summary>
        protected abstract void OnEndDrag(Raycaster raycaster, bool isCancelled);
        /// <summary>
        /// 设置拖拽样式
        /// </summary>
        protected virtual void SetDragStyle(Raycaster raycaster, Vector3 dragPoint)
        {
            // For grips with children, only meshes hit by the ray turn yellow, by changing their
            // material's colour in place. Grips without children swap every mesh to the shared
            // DragMaterial.
            if (RenderObj.children != null && RenderObj.children.Any())
            {
                var intersections = raycaster.intersectObject(RenderObj, true);
                foreach (var it in intersections)
                {
                    if (it.target is ThreeJs4Net.Mesh objMesh)
                    {
                        // The colour is saved only the first time, so later drags keep the
                        // original colour rather than the yellow.
                        if (!objMesh.ext.has("initColor"))
                        {
                            objMesh.ext.set("initColor", objMesh.material.color.Clone());
                        }

                        objMesh.material.color.Copy(DragMaterial.color);
                    }
                }
            }
            else
            {
                RenderObj.traverse((o) =>
                {
                    if (o is Mesh oMesh)
                    {
                        oMesh.material = DragMaterial;
                    }
                });
            }
        }
        /// <summary>
        /// 恢复原始样式
        /// </summary>
        protected virtual void RecoverStyle(Raycaster raycaster)
        {
            if (RenderObj.children != null && RenderObj.children.Any())
            {
                // The root and all descendants are restored, since SetDragStyle can recolour any
                // mesh hit by the ray.
                RenderObj.traverse((it) =>
                {
                    if (it is ThreeJs4Net.Mesh objMesh)
                    {
                        if (objMesh.ext.has("initColor"))
                        {
                            objMesh.material.color.Copy((Color)objMesh.ext.get("initColor"));
                        }
                    }
                });
            }
            else
            {
                // Puts back the shared RenderMaterial, whatever material the mesh had before the
                // drag.
                RenderObj.traverse((o) =>
                {
                    if (o is Mesh oMesh)
                    {
                        oMesh.material = RenderMaterial;
                    }
                });

            }
        }
    }
}
