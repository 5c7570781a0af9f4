namespace Alrato.CAD.Kit.Blocks.BasePoint.Models;

/// <summary>
/// 참조별 새 원점 계획입니다.
/// </summary>
/// <param name="Key">참조 안정 키입니다.</param>
/// <param name="NewPosition">새 참조 원점입니다.</param>
public sealed record BlockBasePointReferenceChange(int Key, BasePointVector NewPosition);
