namespace Alrato.CAD.Kit.Blocks.BasePoint.Models;

/// <summary>
/// 도메인 계산에 사용하는 3D 좌표입니다.
/// </summary>
/// <param name="X">X 좌표입니다.</param>
/// <param name="Y">Y 좌표입니다.</param>
/// <param name="Z">Z 좌표입니다.</param>
public readonly record struct BasePointVector(double X, double Y, double Z);
