using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Alrato.CAD.Kit.Review.Annotations.Interaction;

/// <summary>
/// Point jig whose preview is drawn by the caller. Every new cursor position is also handed to
/// <c>sampled</c> (the cloud path collects its arc points there). The drag stops drawing once the
/// drawing context is no longer current, and Run refuses to start or finish in a stale context.
/// </summary>
internal sealed class NotePointJig : DrawJig
{
    private readonly JigPromptPointOptions _options;
    private readonly Action<WorldDraw, Point3d> _draw;
    private readonly CancellationToken _token;
    private readonly Func<bool> _current;
    private readonly Action<Point3d>? _sampled;
    private bool _hasPoint;

    internal NotePointJig(JigPromptPointOptions options, Action<WorldDraw, Point3d> draw, CancellationToken token,
        Func<bool> current, Action<Point3d>? sampled = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _draw = draw ?? throw new ArgumentNullException(nameof(draw));
        _token = token;
        _current = current ?? throw new ArgumentNullException(nameof(current));
        _sampled = sampled;
    }

    /// <summary>The last point in world coordinates.</summary>
    internal Point3d Point { get; private set; }

    /// <summary>The global name of the keyword that ended the last Run, if any.</summary>
    internal string? Keyword { get; private set; }

    internal PromptStatus Run(Editor editor)
    {
        if (editor is null) throw new ArgumentNullException(nameof(editor));
        _token.ThrowIfCancellationRequested();
        if (!_current()) throw new OperationCanceledException("批注所属图纸或坐标系已改变。");
        Keyword = null;
        var result = editor.Drag(this);
        _token.ThrowIfCancellationRequested();
        if (!_current()) throw new OperationCanceledException("批注所属图纸或坐标系已改变。");
        if (result.Status == PromptStatus.Keyword) Keyword = result.StringResult;
        return result.Status;
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var result = prompts.AcquirePoint(_options);
        if (result.Status == PromptStatus.Keyword) return SamplerStatus.OK;
        if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        if (_hasPoint && result.Value.IsEqualTo(Point)) return SamplerStatus.NoChange;
        Point = result.Value;
        _hasPoint = true;
        _sampled?.Invoke(Point);
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        if (!_hasPoint || _token.IsCancellationRequested || !_current()) return false;
        _draw(draw, Point);
        return true;
    }
}
