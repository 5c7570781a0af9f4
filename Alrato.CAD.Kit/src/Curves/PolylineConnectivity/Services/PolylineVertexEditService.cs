/*
 * Plans and applies a single-polyline vertex edit, either moving an endpoint to a target or
 * merging two vertices, in two steps. Analyze reads the entity inside a transaction that is never
 * committed and asks the planner for a plan. It records the captured state and stored-data text,
 * then runs the edit on a clone to record the expected canonical shape. Apply reopens the same
 * entity and requires all recorded values to still match. It edits the entity, checks the outcome
 * against the preview and commits. Any throw before Commit leaves the transaction uncommitted, so
 * the drawing is left unchanged.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.PolylineConnectivity.Calculation;
using Alrato.CAD.Kit.Curves.PolylineConnectivity.Models;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Services;
using Alrato.CAD.Kit.Runtime;
using System.Diagnostics;

namespace Alrato.CAD.Kit.Curves.PolylineConnectivity.Services;

/// <summary>
/// Carries what Apply needs to confirm that nothing changed since analysis: the database pointer
/// and current space for identity, the captured state, and two canonical strings taken before and
/// after the simulated edit.
/// </summary>
public sealed class PolylineVertexEditPreview
{
	internal PolylineVertexEditPreview(IntPtr database, ObjectId space, PolylineCadAccess.State state,
		PolylineVertexEditPlan plan, string original, string expected) : base()
	{
		Database = database;
		Space = space;
		State = state;
		Plan = plan;
		Original = original;
		Expected = expected;

		return;
	}

	internal IntPtr Database
	{
		get;
	}

	internal ObjectId Space
	{
		get;
	}

	internal PolylineCadAccess.State State
	{
		get;
	}

	internal String Original
	{
		get;
	}

	internal String Expected
	{
		get;
	}

	public PolylineVertexEditPlan Plan
	{
		get;
	}

}

public sealed class PolylineVertexEditService
{
	/// <summary>
	/// Relative tolerance for the plane test in AnalyzeSnap, multiplied by max(1, distance of the
	/// target from the origin); a target 1000 units out may sit about 2.8e-11 off the elevation.
	/// </summary>
	const double Roundoff = 2.842170943040401e-14;

	/// <summary>
	/// The target is a world point; it must already lie on the polyline's elevation, because no
	/// projection is done.
	/// </summary>
	public PolylineVertexEditPreview AnalyzeSnap(Database db, ObjectId id, Boolean start, Point3d target,
		Double maximumMovement, CancellationToken token = default(CancellationToken))
	{
		return Analyze(db, id, p => {
			// WorldToPlane for the entity normal gives a Z that is comparable with Elevation, and
			// X,Y in the polyline's own 2D coordinates.
			Point3d localTarget = target.TransformBy(Matrix3d.WorldToPlane(p.Normal));
			// NaN or infinite coordinates would make the tolerance comparison meaningless, so they
			// are rejected along with off-plane targets.
			Boolean finite = PolylineVertexEditService.Finite(localTarget.X) &&
				PolylineVertexEditService.Finite(localTarget.Y) && PolylineVertexEditService.Finite(localTarget.Z);
			if(!finite || Math.Abs(localTarget.Z - p.Elevation) >
				PolylineVertexEditService.Roundoff * Math.Max(1.0, target.GetAsVector().Length))
			{
				throw new NotSupportedException("目标不在来源平面，不隐含投影。");
			}

			PolylineSnapshot snapshot = PolylineCadAccess.ReadSnapshot(p);
			return PolylineConnectivityPlanner.SnapEndpoint(snapshot, start,
				new PolylinePoint(localTarget.X, localTarget.Y), maximumMovement, token);
		}, token);
	}

	/// <summary>
	/// keep and remove are vertex indices passed unchanged to the planner, which also applies the
	/// deviation bound.
	/// </summary>
	public PolylineVertexEditPreview AnalyzeMerge(Database db, ObjectId id, Int32 keep, Int32 remove,
		Double maximumDeviation, CancellationToken token = default(CancellationToken))
	{
		return Analyze(db, id, p => {
			PolylineSnapshot snapshot = PolylineCadAccess.ReadSnapshot(p);
			return PolylineConnectivityPlanner.MergeVertices(snapshot, keep, remove, maximumDeviation, token);
		}, token);
	}

	/// <summary>
	/// Shared by both analyses; calculate runs only after the entity passes every guard, and
	/// because the transaction is never committed, analysis writes nothing.
	/// </summary>
	static PolylineVertexEditPreview Analyze(Database db, ObjectId id,
		Func<Polyline, PolylineVertexEditPlan> calculate, CancellationToken token)
	{
		PolylineCadAccess.ValidateDatabase(db);
		token.ThrowIfCancellationRequested();
		using(Transaction tr = db.TransactionManager.StartTransaction())
		{
			PolylineCadAccess.ReadResult read = PolylineCadAccess.Read(db, id, tr);
			if(read.Entity is null || read.Snapshot is null) throw new NotSupportedException(read.Reason);
			if(read.IsLayerLocked) throw new NotSupportedException("来源在锁层，不自动解锁。");
			// Persistent reactors are refused outright, since moving or deleting vertices could
			// change associated objects that this edit does not account for.
			using(ObjectIdCollection reactors = read.Entity.GetPersistentReactorIds())
			{
				if(reactors.Count != 0)
				{
					throw new NotSupportedException("来源带持久关联反应器，不能在未授权关联对象变更时移动或删点。");
				}
			}

			PolylineVertexEditPlan plan = calculate(read.Entity);
			// State and the stored-data string are taken before the clone is edited, so they
			// describe the entity as it is now.
			PolylineCadAccess.State state = PolylineCadAccess.CaptureState(
				read.Entity, read.Snapshot, tr, true, token);
			String original = StoredStateFiler.Read(read.Entity);
			// The clone is never added to the database and is disposed on exit; editing it yields
			// the canonical text that Apply must reproduce on the real entity.
			using(Polyline preview = (Polyline)read.Entity.Clone())
			{
				PolylineVertexEditService.Mutate(preview, plan, token);
				String source = PolylineVertexEditService.Shape(preview);
				Debug.WriteLine($"[FsCadPolylineConnectivity] Stage=Analyze; " +
					$"Object={id.Handle}; Keep={plan.ChangedVertexIndex}; " +
					$"Remove={plan.RemovedVertexIndex}; Bound={plan.MaximumDeviation:G17}");
				return new PolylineVertexEditPreview(db.UnmanagedObject, db.CurrentSpaceId, state, plan,
					original, source);
			}
		}
	}

	/// <summary>
	/// Fails unless the preview came from this same database and current space and undo recording
	/// is on, so the committed edit can be undone.
	/// </summary>
	public void Apply(Database db, PolylineVertexEditPreview preview,
		CancellationToken token = default(CancellationToken))
	{
		PolylineCadAccess.ValidateDatabase(db);
		if(preview is null) throw new ArgumentNullException(nameof(preview));
		Boolean databaseMatches = db.UnmanagedObject != IntPtr.Zero &&
			db.UnmanagedObject == preview.Database && db.CurrentSpaceId == preview.Space;
		if(!databaseMatches) throw new InvalidOperationException("预览属于其他图纸或空间。");
		if(!db.UndoRecording) throw new InvalidOperationException("数据库须启用撤销记录。");
		token.ThrowIfCancellationRequested();
		using(Transaction tr = db.TransactionManager.StartTransaction())
		{
			PolylineCadAccess.ReadResult read = PolylineCadAccess.Read(db, preview.State.Id, tr);
			// The entity must still be readable, sit on an unlocked layer, equal the captured
			// state and carry the same stored-data text as at analysis; otherwise the plan may be
			// stale.
			Boolean safe = read.Entity is not null && !read.IsLayerLocked &&
				PolylineCadAccess.Matches(read.Entity, preview.State, preview.Plan.Input.Closed, tr, token) &&
				StoredStateFiler.Read(read.Entity) == preview.Original;
			if(!safe) throw new InvalidOperationException("来源或附加数据在预览后已变化，请重新规划。");
			Polyline writable = read.Entity!;
			writable.UpgradeOpen();
			PolylineVertexEditService.Mutate(writable, preview.Plan, token);
			// The expected state keeps every captured attribute except the geometry, which becomes
			// the planned result, so drift in any other attribute fails the check.
			PolylineCadAccess.State expectedState = preview.State with { Snapshot = preview.Plan.Result };
			Boolean resultOk = PolylineCadAccess.Matches(writable, expectedState, preview.Plan.Result.Closed, tr, token) &&
				PolylineVertexEditService.Shape(writable) == preview.Expected;
			if(!resultOk)
				throw new InvalidOperationException("吸附/合并结果或未授权属性与预览不符；整次回滚。");
			// The layer is checked again after the edit; throwing here disposes the transaction
			// uncommitted and discards the change.
			LayerTableRecord layerAfter = (LayerTableRecord)tr.GetObject(
				writable.LayerId, OpenMode.ForRead);
			if(layerAfter.IsLocked) throw new InvalidOperationException("吸附/合并结果或未授权属性与预览不符；整次回滚。");
			token.ThrowIfCancellationRequested();
			tr.Commit();
			Debug.WriteLine($"[FsCadPolylineConnectivity] Stage=Commit; " +
				$"Object={writable.Handle}; Removed={preview.Plan.RemovedVertexIndex}; " +
				$"Bound={preview.Plan.MaximumDeviation:G17}");
		}
	}

	/// <summary>
	/// Used on both the clone and the live entity, so the two results are produced the same way.
	/// </summary>
	static void Mutate(Polyline p, PolylineVertexEditPlan plan, CancellationToken token)
	{
		// Removal comes first so that index i below addresses the same vertex in the entity and in
		// Result; for example, removing vertex 2 of 5 leaves 4 vertices matched to Result's 4.
		if(plan.RemovedVertexIndex is Int32 removed)
		{
			token.ThrowIfCancellationRequested();
			p.RemoveVertexAt(removed);
		}

		for(Int32 i = 0; i < plan.Result.Vertices.Count; i++)
		{
			token.ThrowIfCancellationRequested();
			PolylinePoint v = plan.Result.Vertices[i];
			// Segment i supplies the bulge and widths stored at vertex i.
			PolylineSegment s = plan.Result.Segments[i];
			Point2d current = p.GetPoint2dAt(i);
			// Only values that differ are written, so unchanged vertices are left as they are.
			if(current.X != v.X || current.Y != v.Y)
			{
				p.SetPointAt(i, new Point2d(v.X, v.Y));
			}

			if(p.GetBulgeAt(i) != s.Bulge) p.SetBulgeAt(i, s.Bulge);
			if(p.GetStartWidthAt(i) != s.StartWidth) p.SetStartWidthAt(i, s.StartWidth);
			if(p.GetEndWidthAt(i) != s.EndWidth) p.SetEndWidthAt(i, s.EndWidth);
		}

		return;
	}

	/// <summary>
	/// Canonical text is taken from a clone, so reading it leaves the passed polyline as it is.
	/// </summary>
	static String Shape(Polyline p)
	{
		using(Polyline candidate = (Polyline)p.Clone())
		{
			return StoredStateFiler.Canonical(candidate, new Dictionary<ObjectId, String>(), false);
		}
	}

	static Boolean Finite(Double value) => !Double.IsNaN(value) && !Double.IsInfinity(value);

}
