/*
 * Previews picking polyline edges. The constructor copies each preselected edge into a wide red
 * two-vertex polyline in PreviousLines. During the drag, Sampler finds the polyline point nearest
 * the cursor and rebuilds a leader line to it. When that point lies on an edge, Sampler also
 * rebuilds CurrentLine and records the edge in Index. WorldDraw paints the previous, current and
 * leader entities, and sets _drawPrevious once previous lines exist. The jig owns every preview
 * entity and releases them in Dispose.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SoldaTor.CAD.Common.Jig;
using SoldaTor.CAD.Common.Utils;
using AcGiJ = Autodesk.AutoCAD.GraphicsInterface;

namespace SoldaTor.CAD.Kit.JigItems;

public class HighlightPolylineEdgesJig : JigBase, IDisposable
{
    private readonly string _msg;
    private readonly Polyline _polyline;
    private bool _drawPrevious;

    public HighlightPolylineEdgesJig(Polyline polyline, IReadOnlyList<int> selectedEdges,
        string msg = "\n指定终点或输入: ") : base(Point3d.Origin)
    {
        _polyline = polyline;
        _msg = msg;
        foreach (var edge in selectedEdges) PreviousLines.Add(ConvertToLine(polyline, edge));
    }

    public List<Entity> PreviousLines { get; } = [];
    public Entity? CurrentLine { get; private set; }
    public Entity? LeaderLine { get; private set; }

    /// <summary>
    /// Stays -1 until the cursor first lands on an edge, then keeps the last edge hovered.
    /// </summary>
    public int Index { get; set; } = -1;

    public override void Dispose()
    {
        foreach (var line in PreviousLines) line.Dispose();
        LeaderLine?.Dispose();
        CurrentLine?.Dispose();
    }


    /// <summary>
    /// The segment's ends become 2D vertices of a new polyline with width 50 and color index 1.
    /// </summary>
    private static Entity ConvertToLine(Polyline polyline, int edge)
    {
        var line = polyline.GetLineSegmentAt(edge);
        var newPl = new Polyline
        {
            ColorIndex = 1,
            LineWeight = LineWeight.LineWeight200,
            ConstantWidth = 50
        };
        newPl.AddVertexAt(0, line.StartPoint.ToXY(), 0, 0, 0);
        newPl.AddVertexAt(1, line.EndPoint.ToXY(), 0, 0, 0);
        return newPl;
    }

    public override IReadOnlyList<Entity> GetEntities()
    {
        return [];
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        if (_worldDraw) return SamplerStatus.NoChange;

        var options = new JigPromptPointOptions(_msg)
        {
            UseBasePoint = true,
            BasePoint = StartPoint,
            AppendKeywordsToMessage = true
        };


        var promptResult = prompts.AcquirePoint(options);
        // Value is read before the status check. The unchanged-cursor test runs only for a point,
        // so a cancel or a keyword reaches the status check below even without a cursor move.
        var curPoint = promptResult.Value;

        // 微小的鼠标移动检测
        if (promptResult.Status == PromptStatus.OK && curPoint.IsEqualTo(MousePointWcsLast, _tolerance))
        {
            // Until a draw has shown the previous lines, an unchanged cursor still returns OK to
            // force a redraw. With no previous lines it returns OK every time.
            if (!_drawPrevious) return SamplerStatus.OK;
            return SamplerStatus.NoChange;
        }

        MousePointWcsLast = curPoint;

        if (promptResult.Status == PromptStatus.OK)
        {
            // Passing false takes the nearest point on the polyline itself without extending it.
            var closestPoint = _polyline.GetClosestPointTo(promptResult.Value, false);

            LeaderLine?.Dispose();
            LeaderLine = new Line(promptResult.Value, closestPoint)
            {
                ColorIndex = 100
            };

            // A negative result means the nearest point matched no edge, so CurrentLine and Index
            // keep their earlier values.
            var index = _polyline.FindPointInLineIndex(closestPoint.ToXY());
            if (index < 0)
            {
                if (!_drawPrevious) return SamplerStatus.OK;
                return SamplerStatus.NoChange;
            }

            CurrentLine?.Dispose();
            CurrentLine = ConvertToLine(_polyline, index);
            Index = index;
            return SamplerStatus.OK;
        }

        // Any other status, including a keyword, ends the sample as Cancel.
        return SamplerStatus.Cancel;
    }

    protected override bool WorldDraw(AcGiJ.WorldDraw draw)
    {
        _worldDraw = true;

        // 绘制之前已选择的线段
        if (PreviousLines.Count > 0)
        {
            _drawPrevious = true;
            foreach (var entity in PreviousLines) draw.RawGeometry.Draw(entity);
        }

        // 绘制当前悬停的线段
        if (CurrentLine != null) draw.RawGeometry.Draw(CurrentLine);

        if (LeaderLine != null) draw.RawGeometry.Draw(LeaderLine);

        _worldDraw = false;
        return true;
    }
}
