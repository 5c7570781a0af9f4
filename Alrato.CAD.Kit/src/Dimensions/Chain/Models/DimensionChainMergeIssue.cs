namespace Alrato.CAD.Kit.Dimensions.Chain.Models;

/// <summary>未通过连接校验的标注及其原因。</summary>
public sealed record DimensionChainMergeIssue(string Key, string Reason);
