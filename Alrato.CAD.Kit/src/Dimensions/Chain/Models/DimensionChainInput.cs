namespace Alrato.CAD.Kit.Dimensions.Chain.Models;

/// <summary>一个已验证的参考连接标注快照。</summary>
public sealed record DimensionChainInput(
    string Key,
    DimensionChainKind Kind,
    ChainPoint First,
    ChainPoint Second,
    ChainPoint DimensionLinePoint,
    ChainPoint Normal,
    ChainPoint Direction,
    ChainPoint TextPosition,
    bool UsingDefaultTextPosition,
    double Measurement,
    string StyleSignature,
    string AppearanceSignature);
