namespace Alrato.CAD.Kit.Blocks.BasePoint.Models;

/// <summary>
/// 계획 실행 전 참조 변환 스냅샷입니다.
/// </summary>
/// <param name="Key">참조 안정 키입니다.</param>
/// <param name="Transform">로컬 좌표에서 월드 좌표로 변환하는 행렬입니다.</param>
public sealed record BlockBasePointReferenceSnapshot(int Key, BasePointTransform Transform);
