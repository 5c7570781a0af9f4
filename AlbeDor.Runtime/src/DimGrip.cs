/*
 * Describes a named grip on a model object with a hover tip and two scene objects. Click first
 * runs the attached DimHandler, if any. It then swaps RenderObj and UnRenderObj, so each click
 * alternates which object is the rendered one.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 夹点可用于交互标注
    /// </summary>
    public class DimGrip
    {
        /// <summary>
        /// 关键点名
        /// </summary>
        public required string Name { get; set; }
        /// <summary>
        /// 悬浮文本信息
        /// </summary>
        public required string HoverTip { get; set; }

        public required ModelObject ModelObj { get; set; }

        public Object3D RenderObj { get; internal set; }
        public Object3D UnRenderObj { get; internal set; }

        public DimGrip()
        {
        }

        /// <summary>
        /// mesh starts as the rendered object and mesh1 as the alternate shown after a click.
        /// </summary>
        public DimGrip(Object3D mesh, Object3D mesh1) : this()
        {
            RenderObj = mesh;
            UnRenderObj = mesh1;
        }

        public DimHandler DimHandler;


        public void Click()
        {
            DimHandler?.Invoke();
            (RenderObj, UnRenderObj) = (UnRenderObj, RenderObj);
        }
    }
}
