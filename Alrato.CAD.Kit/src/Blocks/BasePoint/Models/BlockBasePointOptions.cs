namespace Alrato.CAD.Kit.Blocks.BasePoint.Models;

/// <summary>
/// 블럭 기준점 계산에 사용하는 허용 오차입니다.
/// </summary>
/// <param name="DistanceTolerance">거리 비교 허용 오차입니다.</param>
/// <param name="TransformTolerance">변환 행렬 요소 비교 허용 오차입니다.</param>
public sealed record BlockBasePointOptions(double DistanceTolerance, double TransformTolerance);
