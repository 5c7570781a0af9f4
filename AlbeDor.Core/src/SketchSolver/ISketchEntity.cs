using System.Collections.Generic;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>端点槽位枚举，把 LcLine(Start/End) 与 LcCurve3d(Start/End/Center) 的角色槽位归一化。</summary>
    public enum EndpointRole { Start, End, Center }

    /// <summary>求解器把 LcLine / LcCurve3d 抽象成的统一实体接口。
    /// 实现由 LineSketchEntity / Arc3dSketchEntity 提供；内部只依赖 Parameter，
    /// 不持有 LC* YAML 节点，实施 M3 时调用方负责把 YAML 字段塞回 LcLine/LcCurve3d。</summary>
    public interface ISketchEntity
    {
        /// <summary>按引用顺序给出本实体的全部自由度参数。</summary>
        IReadOnlyList<Parameter> Parameters { get; }

        /// <summary>按当前参数求出指定角色的绝对坐标。</summary>
        void EvalEndpoint(EndpointRole role, out double x, out double y);

        /// <summary>把指定角色点对各参数的偏导写到稠密向量：
        /// dxdParam[i] = ∂x_role/∂Parameters[i].Value；dydParam 同理。
        /// 调用方（约束）会把所有实体的本地向量按全局索引装配成 Jacobian 行片段。</summary>
        void EvalEndpointJacobian(EndpointRole role, double[] dxdParam, double[] dydParam);
    }
}
