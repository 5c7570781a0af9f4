namespace Alrato.CAD.Kit.Hatches.Tools.Models;

/// <summary>
/// 封装一个二维点。
/// </summary>
/// <param name="X">X 坐标。</param>
/// <param name="Y">Y 坐标。</param>
public readonly record struct HatchPoint(
    double X,
    double Y);

/// <summary>
/// 封装一段带弯曲值的轻量多段线顶点。
/// </summary>
/// <param name="X">顶点 X 坐标。</param>
/// <param name="Y">顶点 Y 坐标。</param>
/// <param name="Bulge">弯曲值，正负号表达圆弧方向。</param>
public readonly record struct HatchVertex(
    double X,
    double Y,
    double Bulge = 0);

/// <summary>
/// 封装一条轻量多段线形式的填充边界。
/// </summary>
public sealed class HatchRing
{
    /// <summary>
    /// 初始化顶点环。
    /// </summary>
    /// <param name="vertices">顶点集合。</param>
    public HatchRing(IEnumerable<HatchVertex> vertices)
    {
        // Null is rejected here since the constructor is public. The copy keeps later changes to
        // the source out of the ring. Any vertex count, including zero, is accepted.
        Vertices = Array.AsReadOnly((vertices ?? throw new ArgumentNullException(nameof(vertices))).ToArray());
    }

    /// <summary>
    /// 获取顶点集合。
    /// </summary>
    public IReadOnlyList<HatchVertex> Vertices { get; }
}
