/*
 * Turns a user's point pick into hatch boundary rings plus a snapshot of the drawing state those
 * rings depend on. Trace prompts for the point and records the current space's object ids,
 * captured states of those objects and their layers, the UCS and the view. It then traces the
 * boundary with gap tolerance forced to zero and builds rings from the returned curves. The
 * constructor, Attach and Verify compare the live drawing against that snapshot and throw
 * InvalidOperationException on any difference.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Hatches.Tools.Services;
using Autodesk.AutoCAD.ApplicationServices;
using Application=Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Globalization;

namespace Alrato.CAD.Kit.Hatches.Tools.Commands;

/// <summary>Captures one real AutoCAD click and the drawing state it was taken in.</summary>
internal sealed class HatchPointSource
{
    private readonly ObjectId _space;
    /// <summary>
    /// Ids of the current space in enumeration order, which Verify requires to be the same
    /// sequence.
    /// </summary>
    private readonly ObjectId[] _members;
    /// <summary>
    /// Captured state per space member and layer, filled by HatchAssociationStage.CaptureOwned and
    /// later compared with StoredStateFiler.Read.
    /// </summary>
    private readonly Dictionary<ObjectId, string> _bindings;
    /// <summary>
    /// UCS matrix as its 16 elements, compared exactly.
    /// </summary>
    private readonly double[] _ucs;
    private readonly string _view;

    internal IReadOnlyList<HatchRing> Rings { get; }
    internal HatchPlaneDefinition Plane { get; }

    private HatchPointSource(Database database, Editor editor, HatchPlaneDefinition plane,
        IReadOnlyList<HatchRing> rings, ObjectId[] members,
        Dictionary<ObjectId, string> bindings, double[] ucs, string view)
    {
        _space = database.CurrentSpaceId;
        _members = members;
        _bindings = bindings;
        _ucs = ucs;
        _view = view;
        Rings = rings;
        Plane = plane;
        // Verifying at construction rejects the pick if anything changed between the snapshot and
        // the end of tracing.
        Verify(database, editor);
    }

    internal static HatchPointSource Trace(Database database, Editor editor, Action verifyContext)
    {
        var point = editor.GetPoint("\n在当前 UCS 平面的封闭区域内点取（受当前显示范围限制，不补缝）: ");
        if (point.Status != PromptStatus.OK) throw new OperationCanceledException();
        // Runs after the prompt returns, so the caller can reject a context that changed while the
        // user was picking.
        verifyContext?.Invoke();
        var ucs = editor.CurrentUserCoordinateSystem;
        var normal = ucs.CoordinateSystem3d.Zaxis.GetNormal();
        var world = point.Value.TransformBy(ucs);
        // The plane is the UCS XY plane, with the UCS Z axis as its normal and the picked world
        // point's projection on that normal as its distance.
        var plane = new HatchPlaneDefinition(new HatchWorldPoint(normal.X, normal.Y, normal.Z),
            world.GetAsVector().DotProduct(normal));
        var bindings = new Dictionary<ObjectId, string>();
        ObjectId[] members;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            members = ((BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead))
                .Cast<ObjectId>().ToArray();
            foreach (var member in members)
            {
                HatchAssociationStage.CaptureOwned(transaction, member, bindings, CancellationToken.None);
                var entity = (Entity)transaction.GetObject(member, OpenMode.ForRead);
                HatchAssociationStage.CaptureOwned(transaction, entity.LayerId, bindings, CancellationToken.None);
            }
        }
        var view = View(editor);
        // HPGAPTOL is set to 0 only when it is not already 0 and is restored in the outer finally,
        // so tracing never bridges gaps and the setting survives exceptions.
        var tolerance = Application.GetSystemVariable("HPGAPTOL");
        var restoreTolerance = Convert.ToDouble(tolerance, CultureInfo.InvariantCulture) != 0;
        try
        {
            if (restoreTolerance) Application.SetSystemVariable("HPGAPTOL", 0.0);
            // The second argument requests island detection, and every returned object is disposed
            // in the inner finally whether or not rings are built.
            using (var output = editor.TraceBoundary(point.Value, true))
            try
            {
                var curves = new List<Curve>();
                foreach (DBObject value in output)
                {
                    // Any non-curve result aborts the whole pick.
                    if (!(value is Curve curve)) throw new NotSupportedException("点取返回了尚不支持的边界类型。");
                    curves.Add(curve);
                }
                var input = HatchCreationInput.ReadTransient(curves, plane, 1e-08);
                return new HatchPointSource(database, editor, input.Plane, input.Rings.AsReadOnly(),
                    members, bindings, ucs.ToArray(), view);
            }
            finally { foreach (DBObject value in output) value?.Dispose(); }
        }
        finally
        {
            if (restoreTolerance) Application.SetSystemVariable("HPGAPTOL", tolerance);
        }
    }

    internal void Attach(Database database, Editor editor, HatchCreatePreview preview)
    {
        Verify(database, editor);
        foreach (var binding in _bindings)
        {
            // A binding already in the preview must agree with this pick's; a different state for
            // the same object means the input changed after it was captured.
            if (preview.Bindings.TryGetValue(binding.Key, out var observed) && observed != binding.Value)
                throw new InvalidOperationException("点取输入已变化，请重新点取。");
            preview.Bindings[binding.Key] = binding.Value;
        }
    }

    internal void Verify(Database database, Editor editor)
    {
        // Space, UCS and view are compared before any transaction is opened.
        if (database.CurrentSpaceId != _space ||
            !editor.CurrentUserCoordinateSystem.ToArray().SequenceEqual(_ucs) ||
            View(editor) != _view)
            throw new InvalidOperationException("点取后的空间、视图或 UCS 已变化，请重新点取。");
        using var transaction = database.TransactionManager.StartTransaction();
        var members = ((BlockTableRecord)transaction.GetObject(_space, OpenMode.ForRead)).Cast<ObjectId>();
        // Added, removed or reordered objects in the space all fail this comparison.
        if (!members.SequenceEqual(_members)) throw new InvalidOperationException("点取后的空间对象已变化，请重新点取。");
        foreach (var binding in _bindings)
        {
            // Each captured entity and layer must be unerased and serialize to the same state; the
            // transaction is only read from.
            if (binding.Key.IsErased ||
                StoredStateFiler.Read(transaction.GetObject(binding.Key, OpenMode.ForRead)) != binding.Value)
                throw new InvalidOperationException("点取后的潜在边界或图层已变化，请重新点取。");
        }
    }

    private static string View(Editor editor)
    {
        using (var current = editor.GetCurrentView())
            return StoredStateFiler.Canonical(current, new Dictionary<ObjectId, string>(), false);
    }
}
