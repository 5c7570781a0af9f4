/*
 * Holds an immutable vertex-edit plan: the polyline snapshot before and after, which vertex
 * changes and which one, if any, is dropped, and the deviation bound. The index map is copied into
 * a read-only array, so later changes to the source sequence do not reach it.
 */
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using System.Collections.ObjectModel;

namespace Alrato.CAD.Kit.Curves.PolylineConnectivity.Models;

public sealed class PolylineVertexEditPlan
{
	internal PolylineVertexEditPlan(PolylineSnapshot input, PolylineSnapshot result, int changed, int? removed,
		double bound, IEnumerable<int> map) : base()
	{
		Input = input;
		Result = result;
		ChangedVertexIndex = changed;
		RemovedVertexIndex = removed;
		MaximumDeviation = bound;
		OriginalIndices = Array.AsReadOnly(map.ToArray());
	}

	public PolylineSnapshot Input
	{
		get;
	}

	public PolylineSnapshot Result
	{
		get;
	}

	public int ChangedVertexIndex
	{
		get;
	}

	public int? RemovedVertexIndex
	{
		get;
	}

	public double MaximumDeviation
	{
		get;
	}

	public ReadOnlyCollection<int> OriginalIndices
	{
		get;
	}

}
