/*
 * Holds what one projection pass needs: the view context, the projection plane and the camera
 * direction derived from it, ranges, clip planes, clipper settings, and the delegates and
 * sub-contexts for the filter, cover and union steps. The constructor creates the three
 * sub-contexts, each pointing back to this object, so any step can reach the shared settings.
 * ProjectionBranch calls the step delegates in turn and stops once IsAbort becomes true.
 */
using ThreeJs4Net;
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 投影上下文对象
    /// </summary>
    public sealed class ProjectionContext
    {
        public Func<IGLControl> CreateGlCtr;
        /// <summary>
        /// 是否终止执行
        /// </summary>
        public bool IsAbort { get; set; } = false;
        /// <summary>
        /// 视图构建上下文
        /// </summary>
        public ViewBuildContext ViewCtx { get; set; }
        /// <summary>
        /// Reads through ViewCtx, so it throws while ViewCtx is null.
        /// </summary>
        public List<(ModelNode node, Mesh[] meshs)> PrepareMeshes { get => ViewCtx.PrepareMeshes; }

        /// <summary>
        /// 名字
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 投影面
        /// </summary>
        private WorkPlane _prjPlane;
        public WorkPlane PrjPlane
        {
            get => _prjPlane;
            // CameraDir is recomputed on every assignment as the reversed plane Z axis; for
            // example, a Z axis of (0, 0, 1) gives (0, 0, -1). Clone leaves the plane's own axis
            // unchanged, and assigning null throws.
            set
            {
                _prjPlane = value;
                CameraDir = value.ZAxis.Clone().Negate();//法向量是用来检测碰撞盒多边形边四边形流程中用来判断法线与摄像机法线是否相交
            }
        }
        /// <summary>
        /// 视点方向
        /// </summary>
        public Vector3 CameraDir { get; set; }
        /// <summary>
        /// 投影范围盒
        /// </summary>
        public Box2 Range2 { get; set; }
        /// <summary>
        /// 投影范围盒
        /// </summary>
        public Box3 Range3 { get; set; }
        /// <summary>
        /// 限制范围
        /// </summary>
        public Polygon2d LimitRange { get; set; }
        /// <summary>
        /// 跳过的范围
        /// </summary>
        public List<Polygon2d> SkipRanges { get; private set; } = new List<Polygon2d>();
        /// <summary>
        /// 裁剪器精度
        /// </summary>
        public int ClipperPrecision { get; set; } = 100000;

        /// <summary>
        /// Uses ClipperPrecision as its scale.
        /// </summary>
        public ClipperWrapper GetClipper()
        {
            return new ClipperWrapper(ClipperPrecision);
        }

        /// <summary>
        /// Ignores ClipperPrecision: the caller supplies the scale, and the wrapper is the 64-bit
        /// one with the NonZero fill rule.
        /// </summary>
        public ClipperWrapperBase GetClipper(int scale)
        {
            return ClipperWrapperBase.GetClipperWrapper64(FillRule.NonZero, scale);
        }
        /// <summary>
        /// 投影分割
        /// </summary>
        public int Resolution { get; set; } = 4;
        /// <summary>
        /// 获取或者设置 裁剪平面
        /// </summary>
        public List<Plane> ClipPlanes { get; set; } = new List<Plane>();
        /// <summary>
        /// 替换视图组件表达
        /// </summary>
        public Dictionary<ModelNode, IEnumerable<LcElement>> ReplaceCustViewExpress = new Dictionary<ModelNode, IEnumerable<LcElement>>();

        public string[] FilterMajorCodes { get; set; }
        public bool IsShowStair { get; set; }
        /// <summary>
        /// 层高标高厚度
        /// </summary>
        public double ElevationDepth { get; set; }

        /// <summary>
        /// 扩展数据
        /// </summary>
        public JsObj<string, object> Ext = new JsObj<string, object>();

        #region execute context

        /// <summary>
        /// 开始剔除面执行
        /// </summary>
        public Action<ProjectionContext> FilterBegin;
        /// <summary>
        /// 结束剔除面执行
        /// </summary>
        public Action<ProjectionContext> FilterEnd;
        /// <summary>
        /// 过滤上下文
        /// </summary>
        public FilterContext FilterContext { get; set; }


        /// <summary>
        /// 开始修补面执行
        /// </summary>
        public Action<ProjectionContext> CoverBegin;
        /// <summary>
        /// 结束修补面执行
        /// </summary>
        public Action<ProjectionContext> CoverEnd;
        /// <summary>
        /// 修补上下文
        /// </summary>
        public CoverContext CoverContext { get; set; }

        /// <summary>
        /// 开始联合单元面执行
        /// </summary>
        public Action<ProjectionContext> SingleUnionBegin;
        /// <summary>
        /// 结束联合单元面执行
        /// </summary>
        public Action<ProjectionContext> SingleUnionEnd;
        /// <summary>
        /// 联合上下文
        /// </summary>
        public SingleUnionContext UnionContext { get; set; }

        #endregion



        /// <summary>
        /// Each sub-context has PrjCtx set to this instance before any step runs.
        /// </summary>
        public ProjectionContext()
        {
            FilterContext = new FilterContext() { PrjCtx = this };
            CoverContext = new CoverContext() { PrjCtx = this };
            UnionContext = new SingleUnionContext() { PrjCtx = this };
        }

        /// <summary>
        /// Stores the flag in Ext under IsAxonometric; nothing here clears it again.
        /// </summary>
        public void SetAxonometric()
        {
            Ext["IsAxonometric"] = true;
        }
    }
}
