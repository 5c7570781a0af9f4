namespace Alrato.UI.CAD.Pickers;

/// <summary>
/// 从 AutoCAD 视口拾取到的值。
/// </summary>
public sealed record CadViewportPickValue
{
    /// <summary>
    /// 浮点计数值构成的世界坐标点。
    /// </summary>
    public (double X, double Y, double Z)? Point { get; init; }

    /// <summary>
    /// 转换为浮点计数值的距离。
    /// </summary>
    public double? Distance { get; init; }

    /// <summary>
    /// 实体 Handle 的 16 进制字符串形式。
    /// </summary>
    public string? EntityHandle { get; init; }
}
