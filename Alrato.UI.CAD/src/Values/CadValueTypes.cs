/*
 * Immutable value records for the color and lineweight fields of CAD dialogs, converting between
 * text, WPF display colors and AutoCAD Color and LineWeight objects. CadColorValue keeps ByLayer
 * and ByBlock as separate kinds through every conversion, stores ACI 1..255 as an index and true
 * colors as RGB, and throws when it reads a color-book or unrecognized AutoCAD color.
 * CadLineweightValue holds hundredths of a millimetre limited to the standard set, using -1, -2
 * and -3 as the ByLayer, ByBlock and Default sentinels. For both types, the ToString output is
 * accepted again by TryParse.
 */
using System.Globalization;
using System.Windows.Media;

using CadColor = Autodesk.AutoCAD.Colors.Color;
using CadLineWeight = Autodesk.AutoCAD.DatabaseServices.LineWeight;

namespace Alrato.UI.CAD.Values;

/// <summary>
/// CAD 对话框里的颜色值。
///
/// 契约：
/// <list type="bullet">
///   <item>ByLayer/ByBlock 不降级为具体 RGB。</item>
///   <item>ACI=0 是 ByBlock，ACI=256 是 ByLayer；二者都不创建色簿颜色。</item>
///   <item>ACI 1..255 是普通 CAD 索引色。</item>
///   <item>TrueColor 作为 true-color 传给 AutoCAD。</item>
///   <item>不支持的 CAD 颜色类型在读取边界显式拒绝，不降级。</item>
/// </list>
/// </summary>
public sealed record CadColorValue
{
    /// <summary>
    /// Shown for ByLayer and ByBlock when ToDisplayColor is given no layer color.
    /// </summary>
    private static readonly Color WhiteFallback = Color.FromRgb(255, 255, 255);

    /// <summary>
    /// ByLayer and ByBlock carry identical zero index and RGB fields, so only Kind tells them
    /// apart, and record equality compares Kind along with the other fields.
    /// </summary>
    public static CadColorValue ByLayer { get; } = new(
        CadColorKind.ByLayer,
        aciIndex: 0,
        r: 0,
        g: 0,
        b: 0);

    public static CadColorValue ByBlock { get; } = new(
        CadColorKind.ByBlock,
        aciIndex: 0,
        r: 0,
        g: 0,
        b: 0);

    /// <summary>
    /// Private, so every instance comes from the factories or the shared ByLayer/ByBlock values;
    /// fields a kind does not use stay zero, such as the RGB fields for Aci and the index for
    /// TrueColor.
    /// </summary>
    private CadColorValue(
        CadColorKind kind,
        byte aciIndex,
        byte r,
        byte g,
        byte b)
    {
        Kind = kind;
        AciIndex = aciIndex;
        R = r;
        G = g;
        B = b;
    }

    public CadColorKind Kind { get; }
    public byte AciIndex { get; }
    public byte R { get; }
    public byte G { get; }
    public byte B { get; }

    /// <summary>
    /// ACI 0 = ByBlock，ACI 256 = ByLayer。
    /// 这两个值只能直接走 Color.FromColorIndex(ByLayer/ByBlock, …)。
    /// </summary>
    public static CadColorValue FromAci(byte aci)
    {
        // A byte cannot hold 256, so this overload never yields ByLayer; FromAci((byte)7) gives an
        // Aci value with index 7.
        if (aci == 0)
        {
            return ByBlock;
        }

        return new CadColorValue(
            CadColorKind.Aci,
            aci,
            r: 0,
            g: 0,
            b: 0);
    }

    public static CadColorValue FromAci(int aci)
    {
        // Accepts 0..256: 300 throws, 256 becomes ByLayer and 0 becomes ByBlock.
        if (aci is < 0 or > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(aci));
        }

        if (aci == 0)
        {
            return ByBlock;
        }

        if (aci == 256)
        {
            return ByLayer;
        }

        // Only 1..255 reach this point, so the byte cast keeps the value.
        return FromAci((byte)aci);
    }

    public static CadColorValue FromRgb(byte r, byte g, byte b)
    {
        return new CadColorValue(
            CadColorKind.TrueColor,
            aciIndex: 0,
            r: r,
            g: g,
            b: b);
    }

    public string ToSemanticString()
    {
        // 1. 语义字符串不包含文档、事务或 ObjectId。
        // 2. ByLayer/ByBlock 绝不输出伪 RGB。
        return Kind switch
        {
            CadColorKind.ByLayer => "ByLayer",
            CadColorKind.ByBlock => "ByBlock",
            CadColorKind.Aci => AciIndex.ToString(CultureInfo.InvariantCulture),
            CadColorKind.TrueColor => $"#{R:X2}{G:X2}{B:X2}",
            _ => "ByLayer",
        };
    }

    public static bool TryParse(string? text, out CadColorValue value)
    {
        // Every false return leaves value as ByLayer, so callers must test the return value rather
        // than the out value.
        value = ByLayer;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var candidate = text.Trim();

        if (candidate.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
        {
            value = ByLayer;
            return true;
        }

        if (candidate.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
        {
            value = ByBlock;
            return true;
        }

        var hex = candidate.StartsWith("#", StringComparison.Ordinal)
            ? candidate[1..]
            : candidate;

        // Hex needs the '#' prefix and exactly six digits: "#FF8000" parses to 0xFF8000 and splits
        // into R=255, G=128, B=0, while "FF8000" without the prefix falls through and fails the
        // byte parse.
        if (candidate.StartsWith("#", StringComparison.Ordinal)
            && hex.Length == 6
            && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            var r = (byte)((rgb >> 16) & 0xFF);
            var g = (byte)((rgb >> 8) & 0xFF);
            var b = (byte)(rgb & 0xFF);
            value = FromRgb(r, g, b);
            return true;
        }

        // Only decimal text from 1 to 255 becomes Aci; "0" is refused here and "256" fails the
        // byte parse, so ByBlock and ByLayer are accepted only by name.
        if (byte.TryParse(candidate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var aci)
            && aci >= 1)
        {
            value = FromAci(aci);
            return true;
        }

        return false;
    }

    /// <summary>
    /// ByLayer/ByBlock 没有 Database/LayerTable 上下文时返回可读兜底色（默认白色）。
    /// </summary>
    public Color ToDisplayColor(Color? layerFallbackColor = null)
    {
        var layerColor = layerFallbackColor ?? WhiteFallback;

        // ByLayer and ByBlock both show the fallback; Aci colors are looked up through AutoCAD, so
        // that branch needs the AutoCAD runtime.
        return Kind switch
        {
            CadColorKind.ByLayer => layerColor,
            CadColorKind.ByBlock => layerColor,
            CadColorKind.TrueColor => Color.FromRgb(R, G, B),
            CadColorKind.Aci => GetAciRgb(AciIndex),
            _ => layerColor,
        };
    }

    public SolidColorBrush ToDisplayBrush(Color? layerFallbackColor = null)
    {
        // A new brush is built on each call and frozen, so WPF treats it as unmodifiable and it
        // can be used across threads.
        var brush = new SolidColorBrush(ToDisplayColor(layerFallbackColor));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// 读取普通 ACI 索引色对应的 RGB。
    /// 0/256 本来就不在这里处理。
    /// </summary>
    public static Color GetAciRgb(byte aci)
    {
        // The AutoCAD Color is disposed as soon as its RGB is read; the alpha channel of
        // ColorValue is dropped.
        using var cadColor = CadColor.FromColorIndex(
            Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
            aci);

        var drawingColor = cadColor.ColorValue;
        return Color.FromRgb(drawingColor.R, drawingColor.G, drawingColor.B);
    }

    public static CadColorValue FromCadColor(CadColor color)
    {
        // Checks run in a fixed order: book name first, then ByLayer, ByBlock, ACI index and true
        // color; book colors, ACI indices outside 0..255 and any other method throw
        // NotSupportedException.
        if (color is null) throw new ArgumentNullException(nameof(color));

        // 1. 色簿颜色需要 ColorBookId 和 ColorNameId。
        // 2. 对话框不降级它，否则保存时会改变文件内容。
        if (color.HasBookName)
        {
            throw new NotSupportedException("色簿颜色不在此契约中，不能降级为 RGB。");
        }

        // 3. ColorMethod.ByLayer：必须保留。
        if (color.IsByLayer)
        {
            return ByLayer;
        }

        // 4. ColorMethod.ByBlock：必须保留。
        if (color.IsByBlock)
        {
            return ByBlock;
        }

        // 5. ColorMethod.ByAci：1..255 是 Aci，0 是 ByBlock，256 是 ByLayer。
        if (color.IsByAci)
        {
            var rawAci = color.ColorIndex;

            if (rawAci is >= 1 and <= 255)
            {
                return FromAci((byte)rawAci);
            }

            if (rawAci == 0)
            {
                return ByBlock;
            }

            // Any other index, such as 256 read under ByAci, throws instead of being turned into
            // ByLayer.
            throw new NotSupportedException("不支持的 CAD 索引色，不能降级为随层。");
        }

        // 6. ColorMethod.ByColor：这是唯一的 TrueColor 映射。
        if (color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByColor)
        {
            return FromRgb(color.Red, color.Green, color.Blue);
        }

        // 7. 不识别：对话框打开时必须失败，避免用户保存覆盖原数据。
        throw new NotSupportedException("不支持的 CAD 颜色类型，不能降级为随层。");
    }

    public CadColor ToCadColor()
    {
        // Builds a new AutoCAD Color on each call; ByLayer uses index 256 and ByBlock uses index
        // 0, the same numbers FromAci(int) maps back to these kinds.
        return Kind switch
        {
            CadColorKind.ByLayer => CadColor.FromColorIndex(
                Autodesk.AutoCAD.Colors.ColorMethod.ByLayer,
                256),
            CadColorKind.ByBlock => CadColor.FromColorIndex(
                Autodesk.AutoCAD.Colors.ColorMethod.ByBlock,
                0),
            CadColorKind.Aci => CadColor.FromColorIndex(
                Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                AciIndex),
            CadColorKind.TrueColor => CadColor.FromRgb(R, G, B),
            _ => CadColor.FromColorIndex(
                Autodesk.AutoCAD.Colors.ColorMethod.ByLayer,
                256),
        };
    }

    public override string ToString() => ToSemanticString();
}

/// <summary>
/// CAD 线宽不是 0.01mm 到 211 的连续范围。
///
/// 契约：
/// <list type="bullet">
///   <item>合法值保存为 AutoCAD LineWeight 枚举对应的 1/100mm 整数。</item>
///   <item>ByLayer/ByBlock/Default 不能被当作毫米数字处理。</item>
///   <item>用户输入必须匹配 CAD 标准线宽集合；小数 mm 不静默 Round。</item>
/// </list>
/// </summary>
public sealed record CadLineweightValue
{
    /// <summary>
    /// Hundredths of a millimetre in ascending order; FromHundredthMm and TryParse test membership
    /// here, and StandardLineweights lists the widths in this order.
    /// </summary>
    private static readonly int[] StandardValues =
    [
        0,
        5,
        9,
        13,
        15,
        18,
        20,
        25,
        30,
        35,
        40,
        50,
        53,
        60,
        70,
        80,
        90,
        100,
        106,
        120,
        140,
        158,
        200,
        211,
    ];

    /// <summary>
    /// Negative raw values are sentinels; Millimeters returns null for them and DisplayName shows
    /// their names.
    /// </summary>
    public static CadLineweightValue ByLayer { get; } = new(-1);
    public static CadLineweightValue ByBlock { get; } = new(-2);
    public static CadLineweightValue ByDefault { get; } = new(-3);

    private CadLineweightValue(int raw)
    {
        RawValue = raw;
    }

    public int RawValue { get; }
    public bool IsByLayer => RawValue == -1;
    public bool IsByBlock => RawValue == -2;
    public bool IsDefault => RawValue == -3;

    /// <summary>
    /// For example, 25 gives 0.25 and a sentinel gives null.
    /// </summary>
    public double? Millimeters => RawValue >= 0
        ? RawValue / 100.0
        : null;

    public string DisplayName => RawValue switch
    {
        -1 => "ByLayer",
        -2 => "ByBlock",
        -3 => "Default",
        _ => (RawValue / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " mm",
    };

    /// <summary>
    /// The three sentinels followed by the 24 standard widths, 27 entries in all. It is declared
    /// after StandardValues and the sentinel properties because static initializers run in textual
    /// order and CreateStandardList reads all of them.
    /// </summary>
    public static IReadOnlyList<CadLineweightValue> StandardLineweights { get; }
        = CreateStandardList();

    /// <summary>
    /// Accepts only the three sentinels or a member of StandardValues: 25 gives a 0.25 mm value,
    /// while 26 or -4 throws ArgumentOutOfRangeException.
    /// </summary>
    public static CadLineweightValue FromHundredthMm(int raw)
    {
        return raw switch
        {
            -1 => ByLayer,
            -2 => ByBlock,
            -3 => ByDefault,
            _ when Array.IndexOf(StandardValues, raw) >= 0 => new CadLineweightValue(raw),
            _ => throw new ArgumentOutOfRangeException(nameof(raw), "不是标准 CAD 线宽。"),
        };
    }

    private static IReadOnlyList<CadLineweightValue> CreateStandardList()
    {
        var result = new List<CadLineweightValue>
        {
            ByLayer,
            ByBlock,
            ByDefault,
        };

        foreach (var raw in StandardValues)
        {
            result.Add(FromHundredthMm(raw));
        }

        return result.AsReadOnly();
    }

    public static bool TryParse(string? text, out CadLineweightValue value)
    {
        // value starts as ByLayer, so the ByLayer branch can return true without assigning it, and
        // every false return also leaves ByLayer.
        value = ByLayer;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var candidate = text.Trim();

        if (candidate.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (candidate.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
        {
            value = ByBlock;
            return true;
        }

        if (candidate.Equals("Default", StringComparison.OrdinalIgnoreCase))
        {
            value = ByDefault;
            return true;
        }

        // "0.25mm" and "0.25 mm" both reduce to "0.25"; the unit suffix is optional.
        if (candidate.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
        {
            candidate = candidate[..^2].Trim();
        }

        // The accepted range is 0..2.11 mm, up to the largest standard width.
        if (!double.TryParse(
                candidate,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var millimeters)
            || double.IsNaN(millimeters)
            || double.IsInfinity(millimeters)
            || millimeters < 0
            || millimeters > 2.11)
        {
            return false;
        }

        // 1. Round 后的差值必须回到原输入，如 1.255 mm 不保存。
        // 2. Round 后仍必须命中 AutoCAD 标准线宽集合。
        var scaled = Math.Round(millimeters * 100.0);

        // For example, "0.251" scales to 25.1, rounds to 25 and fails the 1e-9 check; "0.26"
        // scales exactly to 26 but is not a standard width, so it fails too.
        if (Math.Abs(scaled - (millimeters * 100.0)) > 1e-9
            || Array.IndexOf(StandardValues, (int)scaled) < 0)
        {
            return false;
        }

        value = FromHundredthMm((int)scaled);
        return true;
    }

    public static CadLineweightValue FromCadLineWeight(CadLineWeight value)
    {
        // 1. AutoCAD LineWeight 枚举的底层数值就是 1/100mm。
        // 2. 由 FromHundredthMm 统一保证合法范围。
        return FromHundredthMm((int)value);
    }

    public CadLineWeight ToCadLineWeight()
    {
        // The raw value is cast straight to the enum, so the sentinels -1, -2 and -3 pass through
        // as those numeric enum values.
        return (CadLineWeight)RawValue;
    }

    public override string ToString() => DisplayName;
}
