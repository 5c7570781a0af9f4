using System.Collections.Generic;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 草绘求解器问题的封装：打包一个 <see cref="SolverContext"/> 以及实体↔Curve3d 对照表。
    /// 求解后可根据 <see cref="EntityToElement"/> 把求解结果写回对应的 Curve3d。
    /// </summary>
    public sealed class SketchProblem
    {
        /// <summary>几何宿主元素。</summary>
        public LcElement GeometryHost { get; set; }

        /// <summary>几何宿主元素的节点 Id。</summary>
        public string GeometryHostNodeId { get; set; }

        /// <summary>逆变换矩阵。</summary>
        public Matrix4 InverseTransform { get; set; }

        /// <summary>正变换矩阵。</summary>
        public Matrix4 ForwardTransform { get; set; }

        /// <summary>约束求解器的上下文。</summary>
        public SolverContext Context { get; } = new SolverContext();

        /// <summary>求解实体 → 对应 Curve3d 元素的对照表。</summary>
        public Dictionary<ISketchEntity, LcCurve3d> EntityToElement { get; } = new Dictionary<ISketchEntity, LcCurve3d>();

        /// <summary>求解实体 → 对应节点 Id 的对照表。</summary>
        public Dictionary<ISketchEntity, string> EntityToNodeId { get; } = new Dictionary<ISketchEntity, string>();

        /// <summary>求解过程中的诊断信息。</summary>
        public List<string> Diagnostics { get; } = new List<string>();
    }
}
