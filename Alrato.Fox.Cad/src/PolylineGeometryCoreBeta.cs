/*
 * Validates, reverses, simplifies, joins and fillets 2D polylines held as lists of vertex records.
 * Each record carries the bulge and widths of the segment that leaves it. Every operation
 * validates its input first and builds a new array, leaving the input list untouched. Simplify and
 * Fillet run Validate again on their output, and TryJoin calls Reverse to orient the second
 * polyline. SamePoint compares coordinates exactly, while tolerance tests go through
 * WithinDistance or explicit length checks, and Hypot scales its inputs so long or tiny vectors do
 * not overflow or underflow.
 */
using System;
using System.Collections.Generic;

namespace Alrato.Fox.Cad
{
	/// <summary>
	/// Immutable vertex record. As Validate and Reverse use it, Bulge and both widths describe the
	/// segment from this vertex to the next, so on an open polyline the last vertex's values belong
	/// to no segment.
	/// </summary>
	readonly struct PolylineVertexDataBeta
	{
		internal PolylineVertexDataBeta(
			double x, double y, double bulge = 0,
			double startWidth = 0, double endWidth = 0)
		{
			X = x;
			Y = y;
			Bulge = bulge;
			StartWidth = startWidth;
			EndWidth = endWidth;
		}

		internal double X { get; }
		internal double Y { get; }
		internal double Bulge { get; }
		internal double StartWidth { get; }
		internal double EndWidth { get; }
	}

	static class PolylineGeometryCoreBeta
	{
		/// <summary>
		/// Smallest positive normal double; chords shorter than this are not used as merge
		/// directions in Simplify.
		/// </summary>
		const double MinimumNormal = 2.2250738585072014E-308;

		internal static void ValidateTolerance(double tolerance)
		{
			// Zero is accepted and means exact matching; NaN fails IsFinite and is rejected.
			if (!IsFinite(tolerance) || tolerance < 0)
			{
				throw new ArgumentOutOfRangeException(
					nameof(tolerance), "Tolerance must be finite and nonnegative.");
			}
		}

		internal static bool IsFinite(double value)
		{
			return !double.IsNaN(value) && !double.IsInfinity(value);
		}

		/// <summary>
		/// True when the Euclidean length of (dx, dy) is at most tolerance; the per-axis test
		/// rejects distant points cheaply and also rejects NaN, since every comparison with NaN is
		/// false.
		/// </summary>
		internal static bool WithinDistance(double dx, double dy, double tolerance)
		{
			double absX = Math.Abs(dx);
			double absY = Math.Abs(dy);
			if (!(absX <= tolerance) || !(absY <= tolerance))
			{
				return false;
			}
			// Both components passed the <= 0 test, so they are zero and the points coincide
			// exactly.
			if (tolerance == 0)
			{
				return true;
			}
			// Dividing subnormal components inside Hypot loses precision, so all three values are
			// multiplied by the same power of two, which is exact and leaves the comparison
			// unchanged.
			if (tolerance < MinimumNormal)
			{
				const double scale = 1.0 * (1L << 52);
				absX *= scale;
				absY *= scale;
				tolerance *= scale;
			}
			return Hypot(absX, absY) <= tolerance;
		}

		/// <summary>
		/// Throws unless there are at least two vertices, every value is finite, widths are
		/// nonnegative, no arc sits on a zero-length segment and at least one segment has nonzero
		/// length; a closed polyline also checks the segment from the last vertex back to the
		/// first.
		/// </summary>
		internal static void Validate(
			IReadOnlyList<PolylineVertexDataBeta> vertices, bool closed)
		{
			if (vertices == null)
			{
				throw new ArgumentNullException(nameof(vertices));
			}
			if (vertices.Count < 2)
			{
				throw new ArgumentException(
					"At least two vertices are required.", nameof(vertices));
			}

			bool hasPositiveLength = false;
			for (int index = 0; index < vertices.Count; ++index)
			{
				PolylineVertexDataBeta vertex = vertices[index];
				if (!IsFinite(vertex.X) || !IsFinite(vertex.Y) ||
						!IsFinite(vertex.Bulge) || !IsFinite(vertex.StartWidth) ||
						!IsFinite(vertex.EndWidth) || vertex.StartWidth < 0 ||
						vertex.EndWidth < 0)
				{
					throw new ArgumentException(
						"Vertices must contain finite coordinates, bulges and " +
						"nonnegative widths.", nameof(vertices));
				}
				// An open polyline's last vertex starts no segment, so only its own values are
				// checked.
				if (!closed && index == vertices.Count - 1)
				{
					continue;
				}

				PolylineVertexDataBeta next = vertices[(index + 1) % vertices.Count];
				if (SamePoint(vertex, next))
				{
					// Bulge geometry is undefined for a zero-length chord.
					if (vertex.Bulge != 0)
					{
						throw new InvalidOperationException(
							"An arc cannot have coincident endpoints.");
					}
					continue;
				}
				hasPositiveLength = true;
			}
			if (!hasPositiveLength)
			{
				throw new InvalidOperationException("The polyline has no nonzero segment.");
			}
		}

		/// <summary>
		/// Reverses the vertex order and moves each segment's data to the vertex that now starts
		/// it, with the bulge negated and widths swapped. For open A,B,C with bulges a,b the result
		/// is C(-b), B(-a), A; for closed A,B,C with closing bulge c it is A(-c), C(-b), B(-a).
		/// </summary>
		internal static PolylineVertexDataBeta[] Reverse(
			IReadOnlyList<PolylineVertexDataBeta> vertices, bool closed)
		{
			Validate(vertices, closed);
			var reversed = new PolylineVertexDataBeta[vertices.Count];
			for (int index = 0; index < reversed.Length; ++index)
			{
				// A closed polyline keeps its first vertex in place and walks the rest backwards;
				// an open one is mirrored end to end.
				int source = closed ? index == 0 ? 0 : vertices.Count - index :
						vertices.Count - 1 - index;
				PolylineVertexDataBeta vertex = vertices[source];
				// The new last vertex of an open result starts no segment, so it takes the old
				// last vertex's unused values unchanged.
				if (!closed && index == reversed.Length - 1)
				{
					PolylineVertexDataBeta first = vertices[vertices.Count - 1];
					reversed[index] = new PolylineVertexDataBeta(
						vertex.X, vertex.Y, first.Bulge, first.StartWidth, first.EndWidth);
					continue;
				}
				// The segment now leaving this vertex was the one arriving at it, which the
				// preceding original vertex stored.
				PolylineVertexDataBeta segment =
						vertices[(source + vertices.Count - 1) % vertices.Count];
				reversed[index] = new PolylineVertexDataBeta(
					vertex.X, vertex.Y, -segment.Bulge, segment.EndWidth,
					segment.StartWidth);
			}
			return reversed;
		}

		/// <summary>
		/// Collapses exact duplicate points, then greedily merges runs of straight, equal-width
		/// chords that stay within half the tolerance of the run's first chord line.
		/// </summary>
		internal static PolylineVertexDataBeta[] Simplify(
			IReadOnlyList<PolylineVertexDataBeta> vertices,
			bool closed, double tolerance)
		{
			ValidateTolerance(tolerance);
			Validate(vertices, closed);

			var cleaned = new List<PolylineVertexDataBeta>(vertices.Count);
			foreach (PolylineVertexDataBeta vertex in vertices)
			{
				// The earlier duplicate's segment had zero length, so the later vertex's segment
				// data is kept.
				if (cleaned.Count != 0 && SamePoint(cleaned[cleaned.Count - 1], vertex))
				{
					cleaned[cleaned.Count - 1] = vertex;
					continue;
				}
				cleaned.Add(vertex);
			}
			// A closed polyline's last vertex equal to its first would give a zero-length closing
			// segment.
			if (closed && cleaned.Count > 1 &&
					SamePoint(cleaned[cleaned.Count - 1], cleaned[0]))
			{
				cleaned.RemoveAt(cleaned.Count - 1);
			}
			if (cleaned.Count < 2)
			{
				throw new InvalidOperationException(
					"Cleaning would leave no nonzero segment.");
			}
			// Appending the first vertex lets the closing segment be merged like any other chord;
			// the copy is removed after the loop.
			if (closed)
			{
				cleaned.Add(cleaned[0]);
			}

			var simplified = new List<PolylineVertexDataBeta> { cleaned[0] };
			int next;
			for (int index = 0; index < cleaned.Count - 1; index = next)
			{
				next = index + 1;
				PolylineVertexDataBeta start = cleaned[index];
				double width = start.StartWidth;
				double wideDx = cleaned[next].X - start.X;
				double wideDy = cleaned[next].Y - start.Y;
				double wideLength = Hypot(wideDx, wideDy);
				// The collinear run only combines ordinary constant-width
				// chords with one common unit direction.
				if (start.Bulge == 0 && start.EndWidth == width &&
						IsFinite(wideLength) && wideLength >= MinimumNormal)
				{
					double dirX = wideDx / wideLength;
					double dirY = wideDy / wideLength;
					// Dividing by the larger component instead of the length avoids overflow and
					// is enough here, because only the sign of relativeTurn is used.
					double maximum = Math.Max(Math.Abs(wideDx), Math.Abs(wideDy));
					double normalX = wideDx / maximum;
					double normalY = wideDy / maximum;
					double lengthBound = wideLength;
					// Each step tries to extend the run to one more vertex and stops at the first
					// chord that breaks a condition.
					for (int candidate = next + 1; candidate < cleaned.Count; ++candidate)
					{
						PolylineVertexDataBeta previous = cleaned[candidate - 1];
						if (previous.Bulge != 0 || previous.StartWidth != width ||
								previous.EndWidth != width)
						{
							break;
						}
						double toCandidateX = cleaned[candidate].X - start.X;
						double toCandidateY = cleaned[candidate].Y - start.Y;
						double chordX = cleaned[candidate].X - previous.X;
						double chordY = cleaned[candidate].Y - previous.Y;
						double chordLength = Hypot(chordX, chordY);
						if (!IsFinite(chordLength) || chordLength < MinimumNormal)
						{
							break;
						}
						double chordMaximum = Math.Max(
								Math.Abs(chordX), Math.Abs(chordY));
						double chordNormalX = chordX / chordMaximum;
						double chordNormalY = chordY / chordMaximum;
						// Positive only when the new chord turns by less than a right angle from
						// the last accepted chord.
						double relativeTurn =
								normalX * chordNormalX + normalY * chordNormalY;
						// Distance of the candidate along the first chord's direction; it must
						// grow strictly, so the run never doubles back.
						double projection =
								toCandidateX * dirX + toCandidateY * dirY;
						// Perpendicular distance of the candidate from the line through start
						// along the first chord. Example with tolerance 0.001: start (0,0), then
						// (1,0.0001), candidate (2,0) gives offset about 0.0002 <= 0.0005, so the
						// run merges to (0,0),(2,0).
						double offset = Math.Abs(
								toCandidateX * dirY - toCandidateY * dirX);
						if (!IsFinite(projection) || !IsFinite(offset) ||
								projection <= lengthBound || relativeTurn <= 0 ||
								offset > tolerance * 0.5)
						{
							break;
						}
						lengthBound = projection;
						normalX = chordNormalX;
						normalY = chordNormalY;
						next = candidate;
					}
				}
				// The kept start vertex keeps its own bulge and width, which equal those of every
				// merged chord.
				simplified.Add(cleaned[next]);
			}
			// Drops the appended copy of the first vertex, so for a closed polyline the first
			// vertex is always kept.
			if (closed)
			{
				simplified.RemoveAt(simplified.Count - 1);
			}
			Validate(simplified, closed);
			return simplified.ToArray();
		}

		/// <summary>
		/// Returns false unless exactly one endpoint pair of the two open polylines is within
		/// tolerance; zero matches or ambiguous matches refuse the join.
		/// </summary>
		internal static bool TryJoin(
			IReadOnlyList<PolylineVertexDataBeta> first,
			IReadOnlyList<PolylineVertexDataBeta> second,
			double tolerance, out PolylineVertexDataBeta[] result)
		{
			result = null;
			ValidateTolerance(tolerance);
			Validate(first, false);
			Validate(second, false);

			int mode = -1;
			int matches = 0;
			for (int firstEnd = 0; firstEnd < 2; ++firstEnd)
			{
				PolylineVertexDataBeta firstVertex =
						first[firstEnd == 0 ? 0 : first.Count - 1];
				for (int secondEnd = 0; secondEnd < 2; ++secondEnd)
				{
					PolylineVertexDataBeta secondVertex =
							second[secondEnd == 0 ? 0 : second.Count - 1];
					if (!WithinDistance(
							firstVertex.X - secondVertex.X,
							firstVertex.Y - secondVertex.Y, tolerance))
						continue;
					// Mode encodes the pair: 0 start-start, 1 start-end, 2 end-start, 3 end-end.
					mode = firstEnd * 2 + secondEnd;
					++matches;
				}
			}
			if (matches != 1)
			{
				return false;
			}

			IReadOnlyList<PolylineVertexDataBeta> start;
			IReadOnlyList<PolylineVertexDataBeta> end;
			// In modes 0 and 1 the second polyline goes first, reversed for mode 0, so that its
			// end meets first's start; in mode 3 the second is reversed to follow first.
			if (mode < 2)
			{
				IReadOnlyList<PolylineVertexDataBeta> reversed =
						mode == 0 ? Reverse(second, false) : second;
				start = reversed;
				end = first;
			}
			else
			{
				start = first;
				IReadOnlyList<PolylineVertexDataBeta> reversed =
						mode == 3 ? Reverse(second, false) : second;
				end = reversed;
			}

			// The last vertex of start carries no segment data of its own, so it is copied only
			// through the bridging vertex or dropped.
			PolylineVertexDataBeta join = start[start.Count - 1];
			PolylineVertexDataBeta continuation = end[0];
			var joined = new List<PolylineVertexDataBeta>(
					checked(start.Count + end.Count));
			for (int index = 0; index < start.Count - 1; ++index)
			{
				joined.Add(start[index]);
			}
			// Endpoints within tolerance but not equal are linked by a short straight bridge whose
			// widths match the neighbouring segments; exactly equal endpoints need no bridge, and
			// continuation takes their place.
			if (!SamePoint(join, continuation))
			{
				// The bulge on the copied endpoints is ignored by the chord.
				joined.Add(new PolylineVertexDataBeta(
					join.X, join.Y, 0, start[start.Count - 2].EndWidth,
					continuation.StartWidth));
			}
			for (int index = 0; index < end.Count; ++index)
			{
				joined.Add(end[index]);
			}
			result = joined.ToArray();
			return true;
		}

		/// <summary>
		/// Replaces every turning corner of a straight, constant-width polyline with a tangent arc
		/// of the given radius. It computes per-corner retreat distances and bulges, checks that
		/// segments are not exhausted, then emits two tangent points per filleted corner.
		/// </summary>
		internal static PolylineVertexDataBeta[] Fillet(
			IReadOnlyList<PolylineVertexDataBeta> vertices,
			bool closed, double radius, double tolerance)
		{
			ValidateTolerance(tolerance);
			if (!IsFinite(radius) || radius <= 0)
			{
				throw new ArgumentOutOfRangeException(
					nameof(radius), "Radius must be finite and positive.");
			}
			Validate(vertices, closed);
			if (closed && vertices.Count < 3)
			{
				throw new ArgumentException(
					"A closed straight polyline needs at least three vertices.",
					nameof(vertices));
			}

			// Number of real segments: an open polyline has one fewer than its vertices.
			int shared = closed ? vertices.Count : vertices.Count - 1;
			var directionLengths = new double[shared];
			var unitX = new double[shared];
			var unitY = new double[shared];
			double width = vertices[0].StartWidth;
			for (int index = 0; index < shared; ++index)
			{
				PolylineVertexDataBeta start = vertices[index];
				if (start.Bulge != 0)
				{
					throw new NotSupportedException(
						"Filleting only supports straight segments.");
				}
				if (start.StartWidth != width || start.EndWidth != width)
				{
					throw new NotSupportedException(
						"Filleting requires one constant width on all actual " +
						"segments.");
				}
				PolylineVertexDataBeta end = vertices[(index + 1) % vertices.Count];
				double dx = end.X - start.X;
				double dy = end.Y - start.Y;
				double length = Hypot(dx, dy);
				if (!IsFinite(length) || length <= tolerance)
				{
					throw new InvalidOperationException(
						"Every segment must have a finite length greater than tolerance.");
				}
				directionLengths[index] = length;
				// Directions are scaled so their larger component is ±1; cross and dot then keep
				// the sign and ratio needed for the corner angle.
				double maximum = Math.Max(Math.Abs(dx), Math.Abs(dy));
				unitX[index] = dx / maximum;
				unitY[index] = dy / maximum;
				if ((dx != 0 && unitX[index] == 0) ||
						(dy != 0 && unitY[index] == 0))
				{
					throw new InvalidOperationException(
						"A nonzero segment direction component cannot be represented " +
						"at this scale.");
				}
			}

			var retreat = new double[vertices.Count];
			var bulges = new double[vertices.Count];
			// Open endpoints are never corners, so their retreat and bulge stay zero.
			int firstCorner = closed ? 0 : 1;
			for (int index = firstCorner;
				 index < (closed ? vertices.Count : vertices.Count - 1); ++index)
			{
				int previous = (index + shared - 1) % shared;
				// Both stored corner vectors point away from the shared vertex.
				double cross = unitX[previous] * unitY[index] -
						unitY[previous] * unitX[index];
				double dot = unitX[previous] * unitX[index] +
						unitY[previous] * unitY[index];
				// Collinear corners going forward need no arc and keep the original vertex.
				if (cross == 0)
				{
					if (dot <= 0)
					{
						throw new InvalidOperationException(
							"A reversing collinear corner cannot be filleted.");
					}
					continue;
				}
				double absoluteCross = Math.Abs(cross);
				double hypotenuse = Hypot(cross, dot);
				// Evaluate tan((pi - theta) / 2) without cancelling near zero,
				// or the tangent points fold over at sharp corners.
				double exteriorTangent = dot >= 0
						? absoluteCross / (hypotenuse + dot)
						: (hypotenuse - dot) / absoluteCross;
				// Retreat is radius times tan of half the turn angle; for a right-angle corner
				// cross is ±1 and dot is 0, so exteriorTangent is 1 and the tangent points lie one
				// radius from the corner.
				double candidate = radius * exteriorTangent;
				// Bulge is tan of a quarter of the signed turn angle, so its sign follows the turn
				// direction; a right angle gives about ±0.4142.
				double tangentBulge = Math.Tan(
						Math.Atan2(cross, dot) * 0.25);
				if (!IsFinite(candidate) || candidate <= tolerance ||
						tangentBulge == 0 || !IsFinite(tangentBulge))
				{
					throw new InvalidOperationException(
						"The corner's tangent points cannot be represented at this " +
						"tolerance.");
				}
				retreat[index] = candidate;
				bulges[index] = tangentBulge;
			}
			// The retreats at both ends of a segment must leave a straight piece longer than
			// tolerance; an open polyline's end vertices have zero retreat.
			for (int index = 0; index < shared; ++index)
			{
				double remaining = directionLengths[index] -
						retreat[index] - retreat[(index + 1) % vertices.Count];
				if (!IsFinite(remaining) || remaining <= tolerance)
				{
					throw new InvalidOperationException(
						"The requested radius exhausts a shared segment.");
				}
			}

			var backward = new PolylineVertexDataBeta[vertices.Count];
			var forward = new PolylineVertexDataBeta[vertices.Count];
			for (int index = 0; index < vertices.Count; ++index)
			{
				if (bulges[index] == 0)
				{
					backward[index] = forward[index] = vertices[index];
					continue;
				}
				int previous = (index + shared - 1) % shared;
				// The backward tangent point lies on the incoming segment and starts the arc, so
				// it carries the bulge; the forward point starts the following straight piece.
				backward[index] = FilletTangent(
						vertices[index], -unitX[previous], -unitY[previous],
						retreat[index], bulges[index], width, tolerance);
				forward[index] = FilletTangent(
						vertices[index], unitX[index], unitY[index],
						retreat[index], 0, width, tolerance);
				double chord = Hypot(
						forward[index].X - backward[index].X,
						forward[index].Y - backward[index].Y);
				double magnitude = Math.Abs(bulges[index]);
				// Radius recovered from chord and bulge, r = c(1 + b^2) / (4|b|); for the
				// right-angle case √2 × 1.17157 / 1.65685 ≈ 1, so rounding that moves it too far
				// from the requested radius rejects the fillet.
				double radialChord = chord * 0.25 / magnitude *
						(1 + magnitude * magnitude);
				if (!IsFinite(chord) || chord <= tolerance ||
						!IsFinite(radialChord) ||
						Math.Abs(radialChord - radius) >
						FilletPrecision(radius, tolerance))
				{
					throw new InvalidOperationException(
						"The requested fillet radius cannot be represented at these " +
						"coordinates.");
				}
			}
			for (int index = 0; index < shared; ++index)
			{
				int next = (index + 1) % vertices.Count;
				double chordX = backward[next].X - forward[index].X;
				double chordY = backward[next].Y - forward[index].Y;
				double chordLength = Hypot(chordX, chordY);
				// The remaining straight piece must still point along its original direction; a
				// nonpositive dot means the rounded tangent points crossed.
				if (!IsFinite(chordLength) || chordLength <= tolerance ||
						(chordX / chordLength * unitX[index] +
						chordY / chordLength * unitY[index]) <= 0)
				{
					throw new InvalidOperationException(
						"A remaining straight segment cannot be represented at these " +
						"coordinates.");
				}
			}

			var result = new List<PolylineVertexDataBeta>(
					checked(vertices.Count * 2));
			// Unfilleted vertices appear once, and filleted corners become their backward then
			// forward tangent point.
			for (int index = 0; index < vertices.Count; ++index)
			{
				result.Add(backward[index]);
				if (bulges[index] != 0)
				{
					result.Add(forward[index]);
				}
			}
			Validate(result, closed);
			return result.ToArray();
		}

		/// <summary>
		/// Steps retreat along the normalized direction from the corner and rejects the point if
		/// rounding at these coordinates moved it beyond FilletPrecision or left it on the corner.
		/// </summary>
		static PolylineVertexDataBeta FilletTangent(
			PolylineVertexDataBeta corner,
			double directionX, double directionY, double retreat,
			double bulge, double width, double tolerance)
		{
			double length = Hypot(directionX, directionY);
			double stepX = directionX / length * retreat;
			double stepY = directionY / length * retreat;
			var tangent = new PolylineVertexDataBeta(
					corner.X + stepX, corner.Y + stepY, bulge, width, width);
			// Remeasures the step actually stored after adding it to large coordinates.
			double error = Hypot(
					tangent.X - corner.X - stepX,
					tangent.Y - corner.Y - stepY);
			if (!IsFinite(tangent.X) || !IsFinite(tangent.Y) ||
					SamePoint(tangent, corner) || !IsFinite(error) ||
					error > FilletPrecision(retreat, tolerance))
			{
				throw new InvalidOperationException(
					"A tangent point cannot be represented at these coordinates.");
			}
			return tangent;
		}

		/// <summary>
		/// Allowed error is the tolerance or a small multiple of length, whichever is larger.
		/// </summary>
		static double FilletPrecision(double length, double tolerance)
		{
			const double relative = 32 * 4.4408920985006262E-16;
			return Math.Max(tolerance, length * relative);
		}

		static bool SamePoint(
			PolylineVertexDataBeta first, PolylineVertexDataBeta second)
		{
			return first.X == second.X && first.Y == second.Y;
		}

		/// <summary>
		/// Dividing by the larger component keeps the squares within range; zero and infinite
		/// maxima are returned directly.
		/// </summary>
		static double Hypot(double x, double y)
		{
			x = Math.Abs(x);
			y = Math.Abs(y);
			double maximum = Math.Max(x, y);
			if (maximum == 0 || double.IsInfinity(maximum))
			{
				return maximum;
			}
			x /= maximum;
			y /= maximum;
			return maximum * Math.Sqrt(x * x + y * y);
		}
	}
}
