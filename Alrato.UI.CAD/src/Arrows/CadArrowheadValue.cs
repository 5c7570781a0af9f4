/*
 * Defines how an arrowhead is identified: a kind, a CAD name and the document it came from. The
 * file also holds enums for kinds and standard arrowheads, and a provider for a document's custom
 * arrowheads. CadArrowheadValue can be built only through its factories, which keep standard names
 * and custom block names apart. Equality and hashing combine kind, document token and name, and
 * ignore case except for Unknown values.
 */
using System;
using System.Collections.Generic;

namespace Alrato.UI.CAD.Arrows;

public enum CadArrowheadKind { UseExisting, Standard, CustomBlock, Unknown }

public enum CadStandardArrowhead
{
    ClosedFilled, Dot, DotSmall, DotBlank, Origin, Origin2, Open, Open90, Open30, Closed,
    Small, None, Oblique, BoxFilled, BoxBlank, ClosedBlank, DatumFilled, DatumBlank, Integral, ArchTick,
}

public interface ICadArrowheadSnapshotProvider
{
    IReadOnlyList<CadArrowheadItem> GetCustomArrowheads(nint documentToken);
}

/// <summary>带来源文档的箭头名称。</summary>
public sealed class CadArrowheadValue : IEquatable<CadArrowheadValue>
{
    /// <summary>
    /// UseExisting, Standard and Unknown values carry a zero token, so equal names compare equal
    /// across documents.
    /// </summary>
    public static CadArrowheadValue UseExisting { get; } = new(CadArrowheadKind.UseExisting, "", IntPtr.Zero);
    private CadArrowheadValue(CadArrowheadKind kind, string name, IntPtr documentToken) { Kind = kind; Name = name; DocumentToken = documentToken; }
    public CadArrowheadKind Kind { get; }
    public string Name { get; }
    public IntPtr DocumentToken { get; }
    /// <summary>
    /// The id's case matches the equality rules, for example custom "arrow1" gives "block:ARROW1"
    /// and standard "_DOT" gives "standard:_dot". Unknown keeps its raw text.
    /// </summary>
    public string StableId => Kind switch
    {
        CadArrowheadKind.UseExisting => "use-existing",
        CadArrowheadKind.Standard => "standard:" + (Name.Length == 0 ? "closed-filled" : Name.ToLowerInvariant()),
        CadArrowheadKind.CustomBlock => "block:" + Name.ToUpperInvariant(),
        _ => "unknown:" + Name,
    };
    public static CadArrowheadValue Standard(CadStandardArrowhead arrowhead) => new(CadArrowheadKind.Standard, CadArrowheadCatalog.GetCadName(arrowhead), IntPtr.Zero);
    public static CadArrowheadValue CustomBlock(string blockName, IntPtr documentToken)
    {
        // The checks run in order: blank name, zero document token, then a name the standard
        // catalog knows. Each failure throws ArgumentException.
        if (string.IsNullOrWhiteSpace(blockName)) throw new ArgumentException("块名不能为空。", nameof(blockName));
        if (documentToken == IntPtr.Zero) throw new ArgumentException("自定义箭头必须指定来源文档。", nameof(documentToken));
        // 标准箭头必须只有一种表示，否则 None 会有两种等价却不相等的值
        if (CadArrowheadCatalog.TryFromCadName(blockName, out _))
            throw new ArgumentException("标准箭头名称请通过 Standard 工厂创建。", nameof(blockName));
        return new(CadArrowheadKind.CustomBlock, blockName, documentToken);
    }
    public static CadArrowheadValue Unknown(string rawId) => new(CadArrowheadKind.Unknown, rawId ?? throw new ArgumentNullException(nameof(rawId)), IntPtr.Zero);
    /// <summary>
    /// Name is always written out, but only Standard and CustomBlock return true, so callers must
    /// check the result.
    /// </summary>
    public bool TryGetCadName(out string name)
    {
        name = Name;
        return Kind is CadArrowheadKind.Standard or CadArrowheadKind.CustomBlock;
    }
    public bool Equals(CadArrowheadValue? other) => other is not null && Kind == other.Kind && DocumentToken == other.DocumentToken
                                                    && Comparer.Equals(Name, other.Name);
    public override bool Equals(object? obj) => obj is CadArrowheadValue other && Equals(other);
    /// <summary>
    /// Hashing uses the same comparer as Equals, so names differing only in case hash alike, and
    /// 397 mixes the three parts.
    /// </summary>
    public override int GetHashCode() => ((int)Kind * 397 ^ DocumentToken.GetHashCode()) * 397 ^ Comparer.GetHashCode(Name);
    /// <summary>
    /// Unknown ids keep ordinal, case-sensitive comparison; CAD names from the other kinds ignore
    /// case.
    /// </summary>
    private StringComparer Comparer => Kind == CadArrowheadKind.Unknown ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
    public override string ToString() => CadArrowheadCatalog.Describe(this);
}
