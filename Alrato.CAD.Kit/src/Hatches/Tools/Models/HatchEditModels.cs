namespace Alrato.CAD.Kit.Hatches.Tools.Models;

/// <summary>
/// 封装一段 2D 线型定义的一行。
/// </summary>
/// <param name="AngleDegrees">线族角度，单位为度。</param>
/// <param name="BaseX">base-point X 坐标。</param>
/// <param name="BaseY">base-point Y 坐标。</param>
/// <param name="DeltaX">平铺后相邻线族在 X 方向上的偏移。</param>
/// <param name="DeltaY">平铺后相邻线族在 Y 方向上的偏移。</param>
/// <param name="Dashes">虚线长度模式。</param>
public sealed class HatchPatLine
{
    /// <summary>
    /// 初始化线型定义行。
    /// </summary>
    internal HatchPatLine(
        double angleDegrees,
        double baseX,
        double baseY,
        double deltaX,
        double deltaY,
        IEnumerable<double> dashes)
    {
        AngleDegrees = angleDegrees;
        BaseX = baseX;
        BaseY = baseY;
        DeltaX = deltaX;
        DeltaY = deltaY;
        // Copy, then wrap: later changes to the caller's sequence never reach Dashes, and
        // consumers cannot cast it back to an array and write to it. A lazy sequence is enumerated
        // once, here.
        Dashes = Array.AsReadOnly(dashes.ToArray());
    }

    /// <summary>
    /// 获取线族角度，单位为度。
    /// </summary>
    public double AngleDegrees { get; }

    /// <summary>
    /// 获取 base-point X 坐标。
    /// </summary>
    public double BaseX { get; }

    /// <summary>
    /// 获取 base-point Y 坐标。
    /// </summary>
    public double BaseY { get; }

    /// <summary>
    /// 获取平铺时相邻线族在 X 方向上的偏移。
    /// </summary>
    public double DeltaX { get; }

    /// <summary>
    /// 获取平铺时相邻线族在 Y 方向上的偏移。
    /// </summary>
    public double DeltaY { get; }

    /// <summary>
    /// 获取虚线长度模式。
    /// </summary>
    public IReadOnlyList<double> Dashes { get; }
}

/// <summary>
/// 封装 .pat 中一个命名图案及其全部线型定义。
/// </summary>
/// <param name="Name">图案名称。</param>
/// <param name="Description">原始描述。</param>
/// <param name="Lines">线型定义行。</param>
public sealed class HatchPatPattern
{
    /// <summary>
    /// 初始化图案定义。
    /// </summary>
    internal HatchPatPattern(
        string name,
        string? description,
        IEnumerable<HatchPatLine> lines)
    {
        Name = name;
        Description = description;
        // Same copy-and-wrap as Dashes. An empty sequence yields a pattern with no lines.
        Lines = Array.AsReadOnly(lines.ToArray());
    }

    /// <summary>
    /// 获取图案名称。
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// 获取原始描述。
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// 获取线型定义行。
    /// </summary>
    public IReadOnlyList<HatchPatLine> Lines { get; }
}

/// <summary>
/// 封装一个受版本控制的 .pat 文件快照。
/// </summary>
public sealed class HatchPatFile
{
    /// <summary>
    /// 初始化 PAT 文件快照。
    /// </summary>
    internal HatchPatFile(
        string path,
        string sha256,
        IReadOnlyList<HatchPatPattern> patterns)
    {
        Path = path;
        Sha256 = sha256;
        // The list is copied even though it is already typed read-only, so a caller still holding
        // the underlying mutable list cannot change the patterns paired with this Sha256.
        Patterns = Array.AsReadOnly(patterns.ToArray());
    }

    /// <summary>
    /// 获取 PAT 文件路径。
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// 获取 PAT 文件的 SHA-256 指纹。
    /// </summary>
    public string Sha256 { get; }

    /// <summary>
    /// 获取图案列表。
    /// </summary>
    public IReadOnlyList<HatchPatPattern> Patterns { get; }

    /// <summary>
    /// 按名称查找图案。
    /// </summary>
    public HatchPatPattern Find(string name)
    {
        // Names match ignoring case, so when two patterns differ only in case, the earlier one in
        // file order wins. A missing name, including null, throws instead of returning null, so
        // callers never receive null.
        return Patterns.FirstOrDefault(
            p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"PAT 文件中不存在图案：{name}", nameof(name));
    }
}

/// <summary>
/// 封装在宿主事务中重开图案实体所需的补丁信息。
/// </summary>
/// <param name="PatternName">目标图案名称。</param>
/// <param name="CustomPattern">是否按自定义图案处理。</param>
/// <param name="Scale">缩放比例。</param>
/// <param name="AngleRadians">图案旋转角度，单位为弧度。</param>
/// <param name="Origin">图案起点。</param>
/// <param name="LayerName">图层名称。</param>
public sealed record HatchEditPatch(
    string? PatternName = null,
    bool CustomPattern = false,
    double? Scale = null,
    double? AngleRadians = null,
    HatchWorldPoint? Origin = null,
    string? LayerName = null)
{
    /// <summary>
    /// 获取绘制次序覆盖值；为 <see langword="null"/> 表示保留实体原顺序。
    /// </summary>
    public HatchDrawOrder? DrawOrder { get; init; } = null;
}

/// <summary>
/// 封装填充边界所在的二维坐标系。
/// </summary>
/// <param name="Normal">坐标系法向量。</param>
/// <param name="Elevation">沿法向量的坐标高程。</param>
    public sealed record HatchPlaneDefinition(
    HatchWorldPoint Normal,
    double Elevation);
