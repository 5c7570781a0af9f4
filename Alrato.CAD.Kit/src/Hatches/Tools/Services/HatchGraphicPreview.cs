/*
 * Owns a Hatch and disposes it on the first Dispose call; the flag makes later calls do nothing.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

public sealed class HatchGraphicPreview : IDisposable
{
    private bool _disposed;

    internal HatchGraphicPreview(Hatch hatch) => Hatch = hatch;

    public Hatch Hatch { get; }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Hatch.Dispose();
    }
}
