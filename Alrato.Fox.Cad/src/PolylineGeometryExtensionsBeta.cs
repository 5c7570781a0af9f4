using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Alrato.Fox.Cad
{
	/// <summary>
	/// Operations that return new polylines and leave the source unchanged.
	/// The geometry work is done by a CAD-independent core.
	/// </summary>
	public static class PolylineGeometryExtensionsBeta
	{
		/// <summary>
		/// Returns a new reversed polyline. Bulges and separated start/end
		/// widths are reordered; vertex tags and other state are not copied.
		/// </summary>
		public static Polyline CreateReversedBeta(this Polyline source)
		{
			// ReadVertices rejects a null source before Closed is read.
			PolylineVertexDataBeta[] vertices = ReadVertices(source);
			return CreateGeometry(
					source, PolylineGeometryCoreBeta.Reverse(vertices, source.Closed),
					source.Closed);
		}

		/// <summary>
		/// Returns a cleaned polyline. The tolerance is in drawing units and is
		/// used to remove duplicate points and merge only collinear straight runs.
		/// </summary>
		public static Polyline CreateSimplifiedBeta(
			this Polyline source, double tolerance = 1E-6)
		{
			// A bad tolerance is reported before the source is read, even when the source is null.
			PolylineGeometryCoreBeta.ValidateTolerance(tolerance);
			PolylineVertexDataBeta[] vertices = ReadVertices(source);
			return CreateGeometry(
					source, PolylineGeometryCoreBeta.Simplify(
							vertices, source.Closed, tolerance), source.Closed);
		}

		/// <summary>
		/// Returns a new polyline whose straight corners are rounded with arcs
		/// of the given radius. Invalid radii and unrepresentable geometry throw
		/// before a result is returned.
		/// </summary>
		public static Polyline CreateFilletedBeta(
			this Polyline source, double radius, double tolerance = 1E-6)
		{
			PolylineVertexDataBeta[] vertices = ReadVertices(source);
			return CreateGeometry(
					source, PolylineGeometryCoreBeta.Fillet(
							vertices, source.Closed, radius, tolerance), source.Closed);
		}

		/// <summary>
		/// Returns a joined copy only when both inputs are open and share a
		/// plane and thickness, and exactly one endpoint pair is within
		/// tolerance. Existing endpoint width at the join is preserved.
		/// </summary>
		public static bool TryCreateJoinedBeta(
			this Polyline first, Polyline second, out Polyline result,
			double tolerance = 1E-6)
		{
			result = null;
			if (first == null)
				throw new ArgumentNullException(nameof(first));
			if (second == null)
				throw new ArgumentNullException(nameof(second));
			PolylineGeometryCoreBeta.ValidateTolerance(tolerance);
			// Self-joins and closed inputs return false instead of throwing. Invalid vertices
			// still throw in the core.
			if (ReferenceEquals(first, second) || first.Closed || second.Closed ||
					!SamePlaneAndThickness(first, second))
			{
				return false;
			}
			PolylineVertexDataBeta[] firstVertices = ReadVertices(first);
			PolylineVertexDataBeta[] secondVertices = ReadVertices(second);
			PolylineVertexDataBeta[] joined;
			if (!PolylineGeometryCoreBeta.TryJoin(
					firstVertices, secondVertices, tolerance, out joined))
			{
				return false;
			}
			// The first polyline supplies the plane, which the check above proved equal to the
			// second's.
			result = CreateGeometry(first, joined, false);
			return true;
		}

		static PolylineVertexDataBeta[] ReadVertices(Polyline source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (!PolylineGeometryCoreBeta.IsFinite(source.Elevation) ||
					!PolylineGeometryCoreBeta.IsFinite(source.Thickness) ||
					!PolylineGeometryCoreBeta.IsFinite(source.Normal.X) ||
					!PolylineGeometryCoreBeta.IsFinite(source.Normal.Y) ||
					!PolylineGeometryCoreBeta.IsFinite(source.Normal.Z))
			{
				throw new ArgumentException(
					"The polyline plane and thickness must be finite.",
					nameof(source));
			}
			// Points are read as 2D coordinates, so the plane, elevation and thickness are checked
			// separately.
			var vertices = new PolylineVertexDataBeta[source.NumberOfVertices];
			for (int index = 0; index < vertices.Length; ++index)
			{
				Point2d point = source.GetPoint2dAt(index);
				vertices[index] = new PolylineVertexDataBeta(
					point.X, point.Y, source.GetBulgeAt(index),
					source.GetStartWidthAt(index), source.GetEndWidthAt(index));
			}
			return vertices;
		}

		static bool SamePlaneAndThickness(Polyline first, Polyline second)
		{
			// Exact equality is required, with no tolerance applied.
			return first.Normal.X == second.Normal.X &&
					first.Normal.Y == second.Normal.Y &&
					first.Normal.Z == second.Normal.Z &&
					first.Elevation == second.Elevation &&
					first.Thickness == second.Thickness;
		}

		/// <summary>
		/// Builds a new polyline that the caller owns. If any step throws, the half-built object is
		/// disposed before the exception is rethrown.
		/// </summary>
		static Polyline CreateGeometry(
			Polyline source, IReadOnlyList<PolylineVertexDataBeta> vertices,
			bool closed)
		{
			// The argument only sets the initial capacity. The vertices are added below.
			var result = new Polyline(vertices.Count);
			try
			{
				// Only the plane, elevation and thickness are taken from the source.
				result.Normal = source.Normal;
				result.Elevation = source.Elevation;
				result.Thickness = source.Thickness;
				for (int index = 0; index < vertices.Count; ++index)
				{
					PolylineVertexDataBeta vertex = vertices[index];
					result.AddVertexAt(
						index, new Point2d(vertex.X, vertex.Y), vertex.Bulge,
						vertex.StartWidth, vertex.EndWidth);
				}
				// The closing flag needs the complete vertex set.
				result.Closed = closed;
				return result;
			}
			catch
			{
				result.Dispose();
				throw;
			}
		}
	}
}
