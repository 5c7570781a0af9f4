namespace Alrato.CAD.Kit.Blocks.BasePoint.Models;

/// <summary>
/// 기준점 보정에 사용하는 3D 기하 변환을 표현합니다.
/// </summary>
/// <param name="Origin">기준점 원점입니다.</param>
/// <param name="XAxis">X축 방향입니다.</param>
/// <param name="YAxis">Y축 방향입니다.</param>
/// <param name="ZAxis">Z축 방향입니다.</param>
public sealed record BasePointTransform(
    BasePointVector Origin,
    BasePointVector XAxis,
    BasePointVector YAxis,
    BasePointVector ZAxis
);
