/*
 * A face of a boundary-representation model that stores only integer indices into its owning
 * Brep's surface, loop and trim lists, and resolves them on each access through GetByIndex. Loops
 * and Trims draw on each other: with LoopIndices set, the trims come from those loops; otherwise
 * the trims are filtered from Brep.Trims by FaceIndex and the loops are derived from them.
 * CreateProfileFromLoops turns the loops' edges into curve lists, and CreateSurface3d wraps the
 * face's surface around that profile. Brep and the index fields must be set before these
 * properties return anything but null or empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib.Brep;

// 表示BREP模型的一个面，包含几何、拓扑和参数信息
public class BrepFace : ICloneable
{
    // 新的拓扑关系
    public bool OrientationIsReversed { get; set; } //表示面的方向是否反转
    public Brep Brep { get; set; } //面所属的Brep模型
    [JsonIgnore]
    public Surface3d Surface //通过SurfaceIndex获取对应的曲面
    {
        get
        {
            // Null when Brep is unset, when SurfaceIndex is still -1, or when it is past the end
            // of Surfaces.
            return GetByIndex(Brep?.Surfaces, SurfaceIndex);
        }
    }
    [JsonIgnore]
    public BrepLoop OuterLoop //通过OuterLoopIndex获取对应的外环
    {
        get
        {
            var outerLoop = GetByIndex(Brep?.Loops, OuterLoopIndex);
            if (outerLoop != null) 
                return outerLoop;
            // If OuterLoopIndex does not resolve, the first entry of LoopIndices is used instead;
            // AddLoop keeps the outer loop at position 0.
            return LoopIndices.Count > 0 ? GetByIndex(Brep?.Loops, LoopIndices[0]) : null;
        }
    }
    [JsonIgnore]
    public IEnumerable<BrepLoop> Loops
    {
        get
        {
            if (Brep?.Loops == null)
                return Enumerable.Empty<BrepLoop>();

            // Explicit LoopIndices win, and indices that no longer resolve are dropped instead of
            // yielding nulls.
            if (LoopIndices.Count > 0)
                return LoopIndices.Select(index => GetByIndex(Brep.Loops, index)).Where(loop => loop != null);

            // Loops are inferred from this face's trims, which arrive sorted by LoopIndex. For
            // example, trims in loops 3, 1, 1 give [1, 3], and with OuterLoopIndex 3 this becomes
            // [3, 1].
            var loopIndices = Trims.Select(t => t.LoopIndex).Distinct().ToList();
            if (OuterLoopIndex >= 0 && loopIndices.Contains(OuterLoopIndex))
            {
                loopIndices.Remove(OuterLoopIndex);
                loopIndices.Insert(0, OuterLoopIndex);
            }
            return loopIndices.Select(index => GetByIndex(Brep.Loops, index)).Where(loop => loop != null);
        }
    }
    [JsonIgnore]
    public IEnumerable<BrepTrim> Trims
    {
        get
        {
            if (Brep?.Trims == null)
                return Enumerable.Empty<BrepTrim>();

            // Only this branch calls Loops, and Loops does not call Trims when LoopIndices is
            // non-empty, so the two properties cannot recurse into each other.
            if (LoopIndices.Count > 0)
                return Loops.SelectMany(loop => loop.Trims);

            // Matching is by FaceIndex alone, so a face still at -1 collects every trim whose
            // FaceIndex is also -1.
            return Brep.Trims
                .Where(t => t.FaceIndex == FaceIndex)
                .OrderBy(t => t.LoopIndex)
                .ThenBy(t => t.TrimIndex);
        }
    }

    public int FaceIndex { get; set; } = -1; //面在Brep模型中的索引
    public int SurfaceIndex { get; set; } = -1; //面所依附的曲面索引
    public int OuterLoopIndex { get; set; } = -1; //面的外环索引
    public List<int> LoopIndices { get; set; } = new(); //这个面中的loop索引
    public bool IsReversed { get; set; }  //面的方向是否反转
    public double UMin { get; set; } //旧的参数边界
    public double UMax { get; set; } = 1; //旧的参数边界
    public double VMin { get; set; } //旧的参数边界
    public double VMax { get; set; } = 1; //旧的参数边界
    public BrepFaceType FaceType { get; set; } //旧的面类型
    [JsonIgnore]
    [Obsolete("Use Trims instead. InnerLoops will be removed in future versions.")]
    public List<BrepLoop> InnerLoops { get; set; } = new(); //旧的内环列表
    [JsonIgnore]
    [Obsolete("Use Trims.Edge instead. Edges will be removed in future versions.")]
    public List<BrepEdge> Edges { get; set; } = new(); //旧的面包含的边缘列表
    [JsonIgnore]
    [Obsolete("Use Trims.Edge.Vertices instead. Vertices will be removed in future versions.")]
    public List<BrepVertex> Vertices { get; set; } = new(); //旧的面包含的顶点列表
    public double Tolerance { get; set; } = 1e-8;  //旧的容差值

    public BrepFace()
    {
        
    }
    /// <summary>
    /// 添加一个环到面中，可以指定是否为外环。
    /// </summary>
    /// <param name="loop"></param>
    /// <param name="isOuter"></param>
    public void AddLoop(BrepLoop loop, bool isOuter = false) //兼容旧接口
    {
        // A null loop is ignored.
        if (loop == null) return;

        if (Brep != null)
        {
            // A loop not yet in Brep.Loops is handed to Brep.AddLoop. A loop already listed only
            // gets its Brep back-reference filled in if that is missing.
            if (!Brep.Loops.Contains(loop))
                Brep.AddLoop(loop);
            else if (loop.Brep == null)
                loop.Brep = Brep;
        }

        // Only a loop with a nonnegative LoopIndex is recorded in LoopIndices.
        if (loop.LoopIndex >= 0)
        {
            loop.FaceIndex = FaceIndex;
            // Removing the index first prevents duplicates when a loop is added again or promoted
            // to outer.
            LoopIndices.Remove(loop.LoopIndex);
            // The first loop added becomes the outer loop even with isOuter false, because
            // OuterLoopIndex starts at -1.
            if (isOuter || OuterLoopIndex < 0)
            {
                OuterLoopIndex = loop.LoopIndex;
                LoopIndices.Insert(0, loop.LoopIndex);
            }
            else
            {
                LoopIndices.Add(loop.LoopIndex);
            }
        }

        // The obsolete InnerLoops list follows the isOuter argument, not the choice made above.
        if (!isOuter && !InnerLoops.Contains(loop))
            InnerLoops.Add(loop);
    }
    /// <summary>
    /// 更新面的边缘集合
    /// </summary>
    public void UpdateEdges()
    {
        // Rebuilds the obsolete Edges cache from the current Loops in first-seen order, so it must
        // be called again after the topology changes.
        Edges.Clear();
        foreach (var loop in Loops)
        {
            foreach (var edge in loop.Edges)
            {
                if (edge != null && !Edges.Contains(edge))
                    Edges.Add(edge);
            }
        }
    }
    /// <summary>
    /// 更新面的顶点集合
    /// </summary>
    public void UpdateVertices()
    {
        // Vertices come from each loop's GetVertices, so their order follows the trims or edges of
        // each loop in turn.
        Vertices.Clear();
        foreach (var loop in Loops)
        {
            foreach (var vertex in loop.GetVertices())
            {
                if (vertex != null && !Vertices.Contains(vertex))
                    Vertices.Add(vertex);
            }
        }
    }
    /// <summary>
    /// 对面应用变换矩阵，当前不改变面，直接返回自身。
    /// </summary>
    /// <param name="matrix"></param>
    /// <returns></returns>
    public BrepFace ApplyMatrix4(Matrix4 matrix)
    {
        return this;
    }

    public Profile3 CreateProfileFromLoops()
    {
        Profile3 profile = new();
        // An edge with a curve contributes that curve, and an edge without one becomes a straight
        // Line3d between its vertices. Edges with neither are dropped.
        if (OuterLoop != null)
        {
            List<Curve3d> curve3ds = new();
            foreach (var edge in OuterLoop.Edges)
            {
                if (edge?.Curve != null)
                    curve3ds.Add(edge.Curve);
                else if (edge?.StartVertex != null && edge.EndVertex != null)
                    curve3ds.Add(new Line3d(edge.StartVertex.Point, edge.EndVertex.Point));
            }
            profile.OuterLoop = curve3ds;
        }

        // Only loops typed Inner and distinct from the outer loop become holes, and a hole with no
        // usable edges is skipped.
        foreach (var loop in Loops.Where(loop => loop != OuterLoop && loop.LoopType == BrepLoopType.Inner))
        {
            // 扞取每条边的曲线定义做为内轮廓
            List<Curve3d> curve3ds = new();
            foreach (var edge in loop.Edges)
            {
                if (edge?.Curve != null)
                    curve3ds.Add(edge.Curve);
                else if (edge?.StartVertex != null && edge.EndVertex != null)
                    curve3ds.Add(new Line3d(edge.StartVertex.Point, edge.EndVertex.Point));
            }
            if (curve3ds.Count > 0)
                profile.InnerLoops.Add(curve3ds);
        }
        return profile;
    }
    public Surface3d CreateSurface3d()
    {
        // Surface re-resolves by index on every access, so it is read once here.
        var surface = Surface;
        // A face without a resolvable surface yields null before any profile is built.
        if (surface == null) return null;

        // 构建Profile3，包含面的外环和内环边界环
        Profile3 profile = CreateProfileFromLoops();

        // 根据表面类型创建相应的Surface3d
        switch (surface)
        {
            case PlanarSurface3d planar:
                {
                var core = planar.Plane;
                return new PlanarSurface3d(core, profile);
            }

            // Cones and cylinders are rebuilt from their stored parameters plus the new profile.
            case RhinoConeSurface3d cone:
                return new RhinoConeSurface3d(cone.Origin.Clone(), cone.Axis.Clone(), cone.XAxis.Clone(), cone.Radius, cone.Height, cone.DomainU, cone.DomainV, cone.IsClosed, profile);
            case RhinoCylinderSurface3d cylinder:
                return new RhinoCylinderSurface3d(cylinder.Origin.Clone(), cylinder.Axis.Clone(), cylinder.XAxis.Clone(), cylinder.Radius, cylinder.Height, cylinder.DomainU, cylinder.DomainV, cylinder.IsClosed, profile);
        }
        // Any other surface type is returned as is, and the profile is not used.
        return surface;
    }

    public BrepFace Clone()
    {
        // Indices and LoopIndices are copied into a new list, but the clone keeps the same Brep
        // reference, so it resolves the same surface, loops and trims. The obsolete lists are not
        // copied.
        return new BrepFace
        {
            FaceIndex = this.FaceIndex,
            SurfaceIndex = this.SurfaceIndex,
            OuterLoopIndex = this.OuterLoopIndex,
            OrientationIsReversed = this.OrientationIsReversed,
            IsReversed = this.IsReversed,
            Tolerance = this.Tolerance,
            UMin = this.UMin,
            UMax = this.UMax,
            VMin = this.VMin,
            VMax = this.VMax,
            FaceType = this.FaceType,
            LoopIndices = new List<int>(this.LoopIndices),
            Brep = this.Brep
        };
    }
    /// <summary>
    /// Returns null for a missing list or an out-of-range index instead of throwing, which makes
    /// every lazy property null-tolerant.
    /// </summary>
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
