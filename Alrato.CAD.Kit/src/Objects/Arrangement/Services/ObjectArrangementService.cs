/*
 * Carries an alignment preview: each move pairs an object with its displacement and change. The
 * preview exposes options, moves and skipped entries, and internally keeps the input-state
 * snapshot, member list and world-to-local frame it was built from.
 */
using System.Collections.ObjectModel;using Autodesk.AutoCAD.DatabaseServices;using Autodesk.AutoCAD.Geometry;using Alrato.CAD.Kit.Objects.Arrangement.Calculation;using Alrato.CAD.Kit.Objects.Arrangement.Models;using Alrato.CAD.Kit.Runtime.Entities;
namespace Alrato.CAD.Kit.Objects.Arrangement.Services;
public sealed record ObjectAlignmentMove(ObjectId ObjectId,Vector3d Displacement,ObjectAlignmentChange Change);
public sealed class ObjectAlignmentPreview
{
    internal EntityInputState State{get;}internal ObjectId[] Members{get;}internal Matrix3d WorldToLocal{get;}
    /// <summary>
    /// The internal constructor means previews are created only inside this assembly.
    /// </summary>
    internal ObjectAlignmentPreview(EntityInputState state,ObjectId[] members,Matrix3d frame,ObjectAlignmentOptions options,ReadOnlyCollection<ObjectAlignmentMove> changes,ReadOnlyCollection<string> skipped){State=state;Members=members;WorldToLocal=frame;Options=options;Changes=changes;Skipped=skipped;}
    public ObjectAlignmentOptions Options{get;}public ReadOnlyCollection<ObjectAlignmentMove> Changes{get;}public ReadOnlyCollection<string> Skipped{get;}
}
