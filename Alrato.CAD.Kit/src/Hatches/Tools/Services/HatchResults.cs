using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

/// <summary>返回当前宿主创建的填充及可选保留的生成边界。</summary>
public sealed record HatchCreateResult(ObjectId HatchId,
    IReadOnlyList<ObjectId> GeneratedBoundaryIds);

/// <summary>原子拓扑操作返回的修改填充、新颗粒及生成边界。</summary>
public sealed record HatchBoundaryResult(
    IReadOnlyList<ObjectId> ModifiedHatches,
    IReadOnlyList<ObjectId> NewHatches,
    IReadOnlyList<ObjectId> GeneratedBoundaries);
