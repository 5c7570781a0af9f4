namespace Alrato.CAD.Kit.Blocks.BasePoint.Models;

/// <summary>
/// 실행 결과 통계입니다.
/// </summary>
/// <param name="ChangedEntities">변경된 엔터티 수입니다.</param>
/// <param name="CompensatedReferences">보정한 참조 수입니다.</param>
/// <param name="PreservedAttributes">보존한 속성 수입니다.</param>
public sealed record BlockBasePointResult(
    int ChangedEntities,
    int CompensatedReferences,
    int PreservedAttributes
);
