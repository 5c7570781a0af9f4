/*
 * Carries preformatted original values with a count, plus a layer provider returning its given
 * list for any document token.
 */
using Alrato.UI.CAD.Layers;

namespace Alrato.CAD.Kit.Hatches.Tools.Interaction;

internal sealed record HatchEditOriginals(
    int Count,
    string Pattern,
    string Scale,
    string Angle,
    string Origin,
    string Layer);

/// <summary>真实文档图层快照，对话框只拷贝数据</summary>
internal sealed class HatchEditLayerSnapshot(
    IReadOnlyList<CadLayerItem> layers) : ICadLayerSnapshotProvider
{
    public IReadOnlyList<CadLayerItem> GetLayersSnapshot(nint documentToken = 0) => layers;
}
