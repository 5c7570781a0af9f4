/*
 * A face loop resolved from its Brep by index, with two storage modes. In trim mode, trims come
 * from TrimIndices or, if that is empty, from Brep.Trims matching LoopIndex in TrimIndex order. In
 * legacy mode, it keeps a private list of BrepEdge objects. Vertex, closure, perimeter,
 * point-sampling and reversal logic work on the trims first and fall back to the legacy edges only
 * when no trim resolves. AddEdge and RemoveEdge keep each edge's Loops list in step with the
 * legacy list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib.Brep;

// 表示BrepFace内的环（如外轮廓或内孔），由边缘组成,累积串联形成闭合形状
public class BrepLoop : ICloneable
{
    private List<BrepEdge> legacyEdges = new(); //旧的边缘列表（已弃用）

    public Brep Brep { get; set; }

    [JsonIgnore]
    public BrepFace Face
    {
        get
        {
            var face = GetByIndex(Brep?.Faces, FaceIndex);
            // When FaceIndex does not resolve, the first face whose LoopIndices contains this
            // loop's index is used.
            return face ?? Brep?.Faces.FirstOrDefault(f => f.LoopIndices.Contains(LoopIndex));
        }
    }

    [JsonIgnore]
    public List<BrepEdge> Edges
    {
        get
        {
            // A new list is built on each access, so adding to the returned list does not change a
            // trim-based loop.
            var edges = Trims.Select(t => t.Edge).Where(e => e != null).ToList();
            // Once TrimIndices is non-empty, legacy edges are hidden even if none of the trims has
            // an edge.
            if (edges.Count > 0 || TrimIndices.Count > 0)
                return edges;
            return legacyEdges;
        }
        set
        {
            // Setting null stores an empty list, so Edges never returns null.
            legacyEdges = value ?? new List<BrepEdge>();
        }
    }

    [JsonIgnore]
    public IEnumerable<BrepTrim> Trims
    {
        get
        {
            if (Brep?.Trims == null)
                return Enumerable.Empty<BrepTrim>();

            if (TrimIndices.Count > 0)
                return TrimIndices.Select(index => GetByIndex(Brep.Trims, index)).Where(trim => trim != null);

            // Without explicit indices, membership comes from each trim's LoopIndex, and order
            // comes from TrimIndex.
            return Brep.Trims.Where(t => t.LoopIndex == LoopIndex).OrderBy(t => t.TrimIndex);
        }
    }

    public int LoopIndex { get; set; } = -1; //Loop的索引
    public BrepLoopType LoopType { get; set; } = BrepLoopType.Outer; //内外环类型
    public int FaceIndex { get; set; } = -1; //面在Brep模型中的索引
    public List<int> TrimIndices { get; set; } = new(); // 此环中按顺序排列的 BrepTrim 索引数组，指示从 BrepEdge 到 BrepLoop 的曲线参数区域边界。
    public double Tolerance { get; set; } = 1e-8; //数值计算容差

    public BrepLoop()
    {
    }
    /// <summary>
    /// 从另一个BrepLoop复制数据到自身
    /// </summary>
    /// <param name="loop">源环</param>
    /// <returns>复制后的当前环</returns>
    public BrepLoop Copy(BrepLoop loop)
    {
        // A null source leaves this loop unchanged. TrimIndices and the legacy list are copied
        // into new lists, but Brep and the edge objects themselves are shared.
        if (loop == null) return this;
        LoopIndex = loop.LoopIndex;
        LoopType = loop.LoopType;
        FaceIndex = loop.FaceIndex;
        Tolerance = loop.Tolerance;
        Brep = loop.Brep;
        TrimIndices = new List<int>(loop.TrimIndices);
        legacyEdges = new List<BrepEdge>(loop.legacyEdges);
        return this;
    }
    /// <summary>
    /// 创建当前BrepLoop的深拷贝
    /// </summary>
    /// <returns>克隆的BrepLoop实例</returns>
    public BrepLoop Clone()
    {
        var loop = new BrepLoop();
        loop.Copy(this);
        return loop;
    }

    /// <summary>
    /// 为此环添加一个 trim 索引指向 BrepTrim 数组中的一个位置，即Brep.Trims的索引
    /// </summary>
    /// <param name="trimIndex"></param>
    public void AddTrim(int trimIndex)
    {
        // Negative and duplicate indices are ignored, and new ones are appended, so the insertion
        // order is the loop order.
        if (trimIndex < 0) return;
        if (!TrimIndices.Contains(trimIndex))
            TrimIndices.Add(trimIndex);
    }

    public void RemoveTrim(int trimIndex)
    {
        if (trimIndex < 0) return;
        // List.Remove drops one occurrence, and AddTrim keeps indices unique.
        TrimIndices.Remove(trimIndex);
    }

    /// <summary>
    /// 添加一条BrepEdge到环中
    /// </summary>
    /// <param name="edge"></param>
    public void AddEdge(BrepEdge edge) //兼容旧代码
    {
        // The edge also records this loop in its own Loops list, keeping both directions linked.
        if (edge == null) return;
        if (!legacyEdges.Contains(edge))
            legacyEdges.Add(edge);

        if (!edge.Loops.Contains(this))
            edge.Loops.Add(this);
    }
    /// <summary>
    /// 从环中移除一条BrepEdge
    /// </summary>
    /// <param name="edge"></param>
    public void RemoveEdge(BrepEdge edge)
    {
        if (edge == null) return;
        legacyEdges.Remove(edge);
        edge.Loops.Remove(this);
    }
    /// <summary>
    /// 获取环的所有顶点，按照遍历顺序
    /// </summary>
    /// <returns>顶点列表</returns>
    public List<BrepVertex> GetVertices()
    {
        var vertices = new List<BrepVertex>();
        var trims = Trims.ToList();
        if (trims.Count > 0)
        {
            foreach (var trim in trims)
            {
                // Only start vertices are collected, because in a closed loop each end is the next
                // start. For example, trims A→B, B→C, C→A give [A, B, C].
                if (trim.StartVertex != null && !vertices.Contains(trim.StartVertex))
                    vertices.Add(trim.StartVertex);
            }
            // If no trim carries a start vertex, the method falls through to the edges.
            if (vertices.Count > 0) return vertices;
        }
        foreach (var edge in Edges)
        {
            if (edge.StartVertex != null && !vertices.Contains(edge.StartVertex))
                vertices.Add(edge.StartVertex);
        }
        return vertices;
    }
    /// <summary>
    /// 检查环是否闭合
    /// </summary>
    /// <returns>如果环闭合返回 true，否则返回 false</returns>
    public bool IsClosed()
    {
        var trims = Trims.ToList();
        if (trims.Count > 0)
        {
            for (int i = 0; i < trims.Count; i++)
            {
                var endVertex = trims[i].EndVertex;
                // The modulo wraps the last trim back to the first, so a single trim counts as
                // closed only if it ends where it starts.
                var nextStartVertex = trims[(i + 1) % trims.Count].StartVertex;
                if (endVertex == null || nextStartVertex == null || !endVertex.Equals(nextStartVertex, Tolerance))
                    return false;
            }
            return true;
        }
        // An empty loop counts as not closed.
        if (Edges.Count == 0) return false;

        for (int i = 0; i < Edges.Count - 1; i++)
        {
            var currentEdge = Edges[i];
            var nextEdge = Edges[i + 1];
            // Consecutive edges must meet within Tolerance, and the last edge must meet the first.
            if (!currentEdge.EndVertex.Equals(nextEdge.StartVertex, Tolerance))
                return false;
        }
        var lastEdge = Edges[Edges.Count - 1];
        var firstEdge = Edges[0];

        return lastEdge.EndVertex.Equals(firstEdge.StartVertex, Tolerance);
    }
    /// <summary>
    /// 获取环的周长
    /// </summary>
    /// <returns>环的周长</returns>
    public double GetPerimeter()
    {
        double perimeter = 0;
        var trims = Trims.ToList();
        if (trims.Count > 0)
        {
            foreach (var trim in trims)
            {
                // The edge length is preferred, the trim curve's length is used otherwise, and a
                // trim with neither adds nothing.
                if (trim.Edge != null)
                    perimeter += trim.Edge.GetLength();
                else if (trim.TrimCurve != null)
                    perimeter += trim.TrimCurve.Length;
            }
            return perimeter;
        }
        foreach (var edge in Edges)
        {
            perimeter += edge.GetLength();
        }
        return perimeter;
    }
    /// <summary>
    /// 获取环的所有顶点坐标
    /// </summary>
    /// <returns>顶点坐标列表</returns>
    public List<Vector3> GetPoints(int div = 10)
    {
        var points = new List<Vector3>();
        var trims = Trims.ToList();
        if (trims.Count > 0)
        {
            foreach (var trim in trims)
            {
                if (trim.Edge?.Curve != null)
                {
                    var trimPoints = trim.Edge.Curve.GetPoints(div);
                    // Edge samples are reversed when the trim runs against the edge, so the points
                    // follow the loop's direction.
                    if (trim.TrimRunsOppositeEdge)
                        trimPoints.Reverse();
                    points.AddRange(trimPoints);
                }
                else if (trim.TrimCurve != null)
                {
                    points.AddRange(trim.TrimCurve.GetPoints(div).Select(p => p.ToVector3()));
                }
            }
            return points;
        }
        foreach (var edge in Edges)
        {
            var n = edge.Curve?.GetPoints(div);
            // An edge without a curve contributes just its two endpoint positions.
            n ??= new List<Vector3>() { edge.StartVertex.Point, edge.EndVertex.Point };
            points.AddRange(n);
        }
        return points;
    }
    /// <summary>
    /// 反转环的方向（钝但仍然构成此环的相同边的相反序列）
    /// </summary>
    /// <returns>返回自身，用于链式调用</returns>
    public BrepLoop Reverse()
    {
        var trims = Trims.ToList();
        if (trims.Count > 0)
        {
            // When the trims were found by LoopIndex, their order is first frozen into TrimIndices
            // so it can be reversed. Trims 4, 5, 6 become [6, 5, 4], and the loop then uses
            // explicit indices.
            if (TrimIndices.Count == 0)
                TrimIndices = trims.Select(t => t.TrimIndex).ToList();

            TrimIndices.Reverse();
            // The trim objects live in Brep.Trims and are changed in place. Each trim has its
            // reversal flags flipped and its start/end vertex indices and parameters swapped.
            foreach (BrepTrim trim in trims)
            {
                trim.IsReversed = !trim.IsReversed;
                trim.ProxyCurveIsReversed = !trim.ProxyCurveIsReversed;
                var index = trim.StartVertexIndex;
                trim.StartVertexIndex = trim.EndVertexIndex;
                trim.EndVertexIndex = index;
                var parameter = trim.ParameterStart;
                trim.ParameterStart = trim.ParameterEnd;
                trim.ParameterEnd = parameter;
            }
            return this;
        }
        // In legacy mode, the edge order is reversed and Reverse is called on each edge.
        legacyEdges.Reverse();
        foreach (BrepEdge edge in legacyEdges)
        {
            edge.Reverse();
        }
        return this;
    }

    private static T GetByIndex<T>(IReadOnlyList<T> list, int index) where T : class
    {
        if (list == null || index < 0 || index >= list.Count)
            return null;
        return list[index];
    }

    object ICloneable.Clone()
    {
        return Clone();
    }
}
