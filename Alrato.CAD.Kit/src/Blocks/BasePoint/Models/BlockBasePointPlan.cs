using System.Collections.Generic;

namespace Alrato.CAD.Kit.Blocks.BasePoint.Models;

/// <summary>
/// 블럭 기준점 변경 계획입니다.
/// </summary>
/// <param name="LocalBasePoint">블럭 모델 로컬 기준점입니다.</param>
/// <param name="IsNoOp">변경할 필요가 없는지 여부입니다.</param>
/// <param name="References">기존 참조 보정 계획입니다.</param>
public sealed record BlockBasePointPlan(
    BasePointVector LocalBasePoint,
    bool IsNoOp,
    IReadOnlyList<BlockBasePointReferenceChange> References
);
