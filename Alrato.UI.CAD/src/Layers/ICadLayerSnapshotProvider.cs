/*
 * Returns a read-only snapshot of layer items; when omitted, the document token defaults to zero.
 */
using System;
using System.Collections.Generic;

namespace Alrato.UI.CAD.Layers;

public interface ICadLayerSnapshotProvider
{
    IReadOnlyList<CadLayerItem> GetLayersSnapshot(nint documentToken = default);
}
