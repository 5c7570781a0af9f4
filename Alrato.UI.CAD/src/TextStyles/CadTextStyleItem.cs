/*
 * An immutable record holds one text style for display. Its raw fields are set through the
 * constructor, which turns null strings and non-positive scales into defaults, and the display
 * strings are derived on each read.
 */
using System;

namespace Alrato.UI.CAD.TextStyles;

/// <summary>
/// 文字样式快照项。
/// 设计成平面记录模型，不绑定 ViewModel，也不引用 AcCoreMgd 接口层具体类型。
/// </summary>
public sealed record CadTextStyleItem {
    public const string StandardName = @"Standard";

    public string Name {
        get;
        init;
    }

    public string FontFileName {
        get;
        init;
    }

    public string BigFontFileName {
        get;
        init;
    }

    public double TextSize {
        get;
        init;
    }

    public double XScale {
        get;
        init;
    }

    public bool IsMissing {
        get;
        init;
    }

    /// <summary>
    /// For example, a missing style named "旧样式" displays as "[未加载] 旧样式".
    /// </summary>
    public string DisplayText => IsMissing ? "[未加载] " + Name : Name;

    /// <summary>
    /// The 0.### format drops trailing zeros, so 3.5 prints as "3.5" and 2.0 prints as "2".
    /// </summary>
    public string DetailsText =>
        IsMissing
            ? "文字样式：" + Name + "\n" +
              @"当前图纸中不存在，保留原配置名称。"
            : $"文字样式：{Name}\n字体：{FontSummary}\n" +
              $"固定字高（图纸单位）：{TextSize:0.###}\n" +
              $"宽度比例：{XScale:0.###}";

    public bool IsShxFont {
        get => FontFileName.EndsWith(@".shx", StringComparison.OrdinalIgnoreCase) ||
               BigFontFileName.EndsWith(@".shx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, "gbenor.shx" with "gbcbig.shx" gives "gbenor.shx + gbcbig.shx", and a big font
    /// alone gives " + gbcbig.shx".
    /// </summary>
    public string FontSummary {
        get {
            if (string.IsNullOrEmpty(FontFileName) &&
                string.IsNullOrEmpty(BigFontFileName))
                return @"默认字体";
            if (!string.IsNullOrEmpty(BigFontFileName))
                return FontFileName + @" + " + BigFontFileName;
            return FontFileName;
        }
    }

    public CadTextStyleItem(
        string name,
        string fontFileName = @"",
        string bigFontFileName = @"",
        double textSize = 0,
        double xScale = 1,
        bool isMissing = false) {
        // A null name becomes "Standard".
        Name = name ?? StandardName;
        FontFileName = fontFileName ?? string.Empty;
        BigFontFileName = bigFontFileName ?? string.Empty;
        TextSize = textSize;
        // Zero, a negative value or NaN becomes 1, so 0.8 is kept and 0 turns into 1.
        XScale = xScale > 0 ? xScale : 1;
        IsMissing = isMissing;
    }

    public static CadTextStyleItem Standard { get; } = new(StandardName,
        fontFileName: @"txt.shx",
        bigFontFileName: @"hztxt.shx");
}
