/*
 * Holds a frozen copy plan: the input state and member ids rechecked before copying, the source
 * entities, and the displacements each is copied by, plus a record carrying the resulting id maps.
 */
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Objects.Arrangement.Models;
using Alrato.CAD.Kit.Runtime.Entities;

namespace Alrato.CAD.Kit.Objects.Arrangement.Services;

/// <summary>已冻结的阵列复制计划。只有本次预览所选实体、受控阵列点和全部目标副本都无歧义时可复制。</summary>
public sealed class ObjectCopyPreview
{
    internal EntityInputState State { get; }
    internal ObjectId[] Members { get; }
    internal ObjectCopyPreview(EntityInputState state, ObjectId[] members, ReadOnlyCollection<ObjectId> sources, ReadOnlyCollection<ArrangementVector> offsets, string description)
        => (State, Members, Sources, Displacements, Description) = (state, members, sources, offsets, description);
    public ReadOnlyCollection<ObjectId> Sources { get; }
    public ReadOnlyCollection<ArrangementVector> Displacements { get; }
    /// <summary>
    /// Every source is copied once per displacement, so 3 sources and 4 offsets give 12.
    /// </summary>
    public int CreatedCount => Sources.Count * Displacements.Count;
    public string Description { get; }
}

public sealed record ObjectCopyResult(ReadOnlyCollection<IReadOnlyDictionary<ObjectId, ObjectId>> Copies);
