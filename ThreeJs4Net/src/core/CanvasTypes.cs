using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public enum GripShape
    {
        Rect,
        Triangle,
        Cross,
        Arrow,
        Circle,
    }

    public enum RenderItemEnum
    {
        Data,
        ContainerRef,
    }

    public enum LcPaintStyle
    {
        Stroke,
        Fill,
    }

    /// <summary>Handler of a click on a sprite label.</summary>
    public delegate void ClientEventHandle(object sender, object args);

    public class CanvasSizeChangedEventArgs
    {
        public double OldWidth;
        public double OldHeight;
        public double NewWidth;
        public double NewHeight;
    }

    /// <summary>What a container reference is: an external reference, a recursive one, and its parent container.</summary>
    public delegate void GetContainerRefInfo(IRenderObject containerRef, out bool isXref, out bool isRecursive, out long parentContainerId);

    /// <summary>The colour, opacity and line type that ByBlock children of a reference take.</summary>
    public delegate ByBlockRenderParams GetByBlockParams(IRenderObject renderObject, IRenderObject parentContainerRef);

    public class ByBlockRenderParams
    {
        public uint? Color;
        public byte? Opacity;
        public RenderLineType LineType;
    }

    /// <summary>One piece of recorded drawing data; counts what it adds to the buffers.</summary>
    public abstract class RenderData11
    {
        public virtual int GetVertexCount() => 0;
        public virtual int GetIndexCount() => 0;
    }

    /// <summary>A GL buffer shared by stream render data: its name, size in bytes and how much is used.</summary>
    public class BufferObject
    {
        public int Buffer;
        public int Size;
        public int Used;
    }

    /// <summary>
    /// Collects what is drawn with one paint (lines, points, filled shapes) and turns it into light objects
    /// added to the canvas on RenderCanvas.
    /// </summary>
    public class CanvasCache
    {
        private readonly LcCanvasGlobal _canvas;
        private LcPaint _paint;
        private readonly List<Vector2[]> _lines = new List<Vector2[]>();
        private readonly List<Vector2> _points = new List<Vector2>();
        private readonly List<(ListEx<Vector2> shape, ListEx<ListEx<Vector2>> holes)> _shapes = new List<(ListEx<Vector2>, ListEx<ListEx<Vector2>>)>();
        private readonly List<LightObject3D> _rendered = new List<LightObject3D>();

        public CanvasCache(LcCanvasGlobal canvas)
        {
            _canvas = canvas;
        }

        public CanvasCache SetPaint(LcPaint paint)
        {
            _paint = paint;
            return this;
        }

        private static Vector2[] Transform(IEnumerable<Vector2> points, Action<Vector2> pointTransform)
        {
            var result = points.Select(p => p.Clone()).ToArray();
            if (pointTransform != null)
                foreach (var p in result) pointTransform(p);
            return result;
        }

        public CanvasCache AddLine(Vector2[] points, Action<Vector2> pointTransform = null)
        {
            if (points != null && points.Length > 1) _lines.Add(Transform(points, pointTransform));
            return this;
        }

        public CanvasCache AddPoints(Vector2[] points, Action<Vector2> pointTransform = null)
        {
            if (points != null) _points.AddRange(Transform(points, pointTransform));
            return this;
        }

        public CanvasCache AddShape(ListEx<Vector2> shape, ListEx<ListEx<Vector2>> holes, Action<Vector2> pointTransform = null)
        {
            if (shape == null || shape.Count < 3) return this;
            var holeList = holes == null ? new ListEx<ListEx<Vector2>>() : holes.Select(h => Transform(h, pointTransform).ToListEx()).ToListEx();
            _shapes.Add((Transform(shape, pointTransform).ToListEx(), holeList));
            return this;
        }

        /// <summary>The light objects made by the last RenderCanvas.</summary>
        public IEnumerable<LightObject3D> RenderObjs() => _rendered;

        /// <summary>Turns what was collected into light objects on the canvas and starts empty again.</summary>
        public void RenderCanvas()
        {
            _rendered.Clear();
            var paint = _paint ?? LcPaint.Default;
            if (_lines.Count > 0)
            {
                var material = paint.GetMaterial();
                foreach (var line in _lines) _rendered.Add(new LightLine(line, material));
            }
            if (_points.Count > 0)
            {
                var geo = new LightGeometry(0, 1, _points.Count, false, false);
                for (int i = 0; i < _points.Count; i++)
                {
                    geo.Position[i * 3] = _points[i].X;
                    geo.Position[i * 3 + 1] = _points[i].Y;
                    geo.Position[i * 3 + 2] = 0;
                }
                geo.DrawRanges[0] = new GeoGrpItem { Start = 0, Count = 0 };
                _rendered.Add(new LightPoint(geo, paint.GetMaterial(true)));
            }
            if (_shapes.Count > 0)
            {
                var material = paint.GetMaterial();
                foreach (var (outline, holes) in _shapes)
                {
                    var shape = new Shape(outline);
                    foreach (var hole in holes) shape.holes.Add(new Shape(hole));
                    _rendered.Add(new LightMesh(shape, material));
                }
            }
            _lines.Clear();
            _points.Clear();
            _shapes.Clear();
            if (_rendered.Count > 0) _canvas.Add(paint, _rendered.ToArray());
        }
    }
}

namespace ThreeJs4Net.Ttf.Geometry
{
    public enum FillRule
    {
        EvenOdd,
        Nonzero,
    }
}
