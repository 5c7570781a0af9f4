/*
 * Holds the result objects for the curve tools: a contour preview that snapshots its inputs and
 * merges repeated notes, a path description record, a deduplicated copy group, and a path preview
 * that collects copy jobs, marks and messages. The previews have internal constructors and keep
 * source ids, layers and transforms internal, while the public members expose read-only views and
 * totals.
 */
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.Common;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Curves.Tools.Models;

namespace Alrato.CAD.Kit.Curves.Tools.Services;

public sealed class CurveContourPreview
{
    internal CurveContourPreview(CurveInputState state, IEnumerable<ObjectId> sources,
        ObjectId layer, string layerName, CurveContourOptions options, Point3d origin, Vector3d normal,
        Matrix3d toWorld, IEnumerable<CurveContourLoop> loops, IEnumerable<PolylineSnapshot> outputs, IEnumerable<string> notes)
    {
        // The source and output sequences are copied into arrays and the loops into a read-only
        // list, so later changes to the caller's collections do not affect the preview.
        State = state; Sources = sources.ToArray(); Layer = layer; LayerName = layerName;
        Options = options; PlaneOrigin = origin;
        PlaneNormal = normal; ToWorld = toWorld;
        Loops = loops.ToList().AsReadOnly(); Outputs = outputs.ToArray();
        // Identical notes collapse into one entry in first-seen order, with a count suffix when
        // repeated: three "A" notes become "A（3项）".
        Notes = notes.GroupBy(n => n)
            .Select(g => g.Count() > 1 ? $"{g.Key}（{g.Count()}项）" : g.Key).ToList().AsReadOnly();
    }

    public CurveContourOptions Options { get; }
    public string LayerName { get; }
    public Point3d PlaneOrigin { get; }
    public Vector3d PlaneNormal { get; }
    public ReadOnlyCollection<CurveContourLoop> Loops { get; }
    public ReadOnlyCollection<string> Notes { get; }
    public int OutputCount => Outputs.Length;
    /// <summary>
    /// Hole areas are subtracted: an outer loop of 10 with a hole of 4 gives 6.
    /// </summary>
    public double Area => Loops.Sum(r => r.IsHole ? -r.Area : r.Area);
    internal CurveInputState State { get; }
    internal ObjectId[] Sources { get; }
    internal ObjectId Layer { get; }
    internal Matrix3d ToWorld { get; }
    internal PolylineSnapshot[] Outputs { get; }
}
/// <summary>单条连续边界的长度、闭合性、每个顶点的弧长位置和法向量。</summary>
public sealed record CurvePathInfo(double Length, bool Closed,
    ReadOnlyCollection<double> VertexDistances, Vector3d? PlaneNormal);

/// <summary>沿路径复制的一组图元（去重并保持顺序）、基点和锚定距离。</summary>
public sealed class CurvePathObjectGroup
{
    public CurvePathObjectGroup(IEnumerable<ObjectId> objectIds, Point3d basePoint, double anchorDistance)
    {
        if (objectIds is null) throw new ArgumentNullException(nameof(objectIds));
        // Duplicates are removed, keeping first-occurrence order, before the emptiness check, so
        // the check applies to the deduplicated list.
        ObjectIds = objectIds.Distinct().ToList().AsReadOnly();
        BasePoint = basePoint; AnchorDistance = anchorDistance;
        if (ObjectIds.Count == 0) throw new ArgumentException("复制组不能为空。");
    }
    public ReadOnlyCollection<ObjectId> ObjectIds { get; }
    public Point3d BasePoint { get; }
    public double AnchorDistance { get; }
}

/// <summary>复制和批注的预检结果。</summary>
public sealed class CurvePathPreview
{
    internal CurveInputState State { get; }
    internal ObjectId Path { get; }
    internal ObjectId Layer { get; }
    internal List<CopyJob> Copies { get; } = [];
    internal List<Mark> Marks { get; } = [];
    internal List<string> Messages { get; } = [];
    internal int CopiedEntities { get; set; }

    internal CurvePathPreview(CurveInputState state, ObjectId path, ObjectId layer, string description)
    { State = state; Path = path; Layer = layer; Description = description; }

    public string Description { get; }
    /// <summary>
    /// Copy jobs add nothing to the count until CopiedEntities is set; Copies.Count is not used.
    /// </summary>
    public int OutputCount => Marks.Count + CopiedEntities;
    /// <summary>
    /// The wrapper reads the live Messages list, so messages added later also show in Notes.
    /// </summary>
    public ReadOnlyCollection<string> Notes => Messages.AsReadOnly();

    internal sealed record CopyJob(ObjectId[] Sources, Matrix3d Transform);
    internal sealed record Mark(Point3d Position, Vector3d? Perpendicular, bool Centered);
}
