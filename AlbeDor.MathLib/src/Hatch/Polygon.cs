/*
 * Models a polygon as a circular doubly linked ring of Vertex objects reached from one start
 * vertex. Split cuts the ring along diagonals from a reflex vertex and recurses until every piece
 * has no reflex vertex, returning the pieces as Convex wrappers. MergeHole splices a hole ring
 * into this ring through a two-way bridge, leaving one ring. Both operations relink the existing
 * vertices in place, so rings passed in or returned share vertex objects with the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    // Defines a vertex of polygon
    public class Vertex
    {
        public Vertex() { }

        public Vertex(Vector2 pos)
        {
            Position = new Vector2(pos.X, pos.Y);
        }
        /// <summary>
        /// Copies the position but only points at the same neighbours; those neighbours do not link
        /// back to the copy, so it is not part of their ring.
        /// </summary>
        public Vertex(Vertex src)
        {
            Position = new Vector2(src.Position.X, src.Position.Y);
            Prev = src.Prev;
            Next = src.Next;
        }

        public Vertex Prev;
        public Vertex Next;
        public Vector2 Position=new Vector2();
    }

    /// <summary>
    /// Keeps only the start vertex of a ring; the vertices are not copied.
    /// </summary>
    public class Convex
    {
        Vertex _startVertex;
        public Convex(Polygon src)
        {
            _startVertex = src.StartVertex;
        }

        public Vertex StartVertex => _startVertex;
    }

    public class Polygon
    {
        private Vertex _startVertex;

        /// <summary>
        /// At least one point is required, since First on an empty list throws.
        /// </summary>
        public Polygon(List<Vector2> points)
        {
            LinkedList<Vertex> vertices = new LinkedList<Vertex>();
            foreach (var p in points)
            {
                vertices.AddLast(new Vertex(p));
            }

            // A closing point equal to the first is dropped, e.g. [A, B, C, A] becomes the ring A,
            // B, C.
            if (CommonTol.EqualPoints(vertices.First().Position, vertices.Last().Position, CommonTol.GTol))
                vertices.RemoveLast();

            for (LinkedListNode<Vertex> node = vertices.First; node != null; node = node.Next)
            {
                Vertex v = node.Value;
                v.Next = node.Next != null ? node.Next.Value : null;
                v.Prev = node.Previous != null ? node.Previous.Value : null;
            }
            // Joins last to first so every vertex has non-null Prev and Next.
            vertices.First().Prev = vertices.Last();
            vertices.Last().Next = vertices.First();

            _startVertex = vertices.First();
        }
        public Polygon(Vertex v)
        {
            // The given vertex becomes the start vertex; the ring it reaches is shared, not copied.
            _startVertex = v;
        }

        public Vertex StartVertex => _startVertex;
        /// <summary>
        /// The start vertex is read last: the walk begins at Next, and the start's own position is
        /// added at the end.
        /// </summary>
        public List<Vector2> points()
        {
            Vertex v = _startVertex;
            List<Vector2> points = new List<Vector2>();
            while (true)
            {
                v = v.Next;
                if (v == null) throw new NullReferenceException();
                points.Add(new Vector2(v.Position.X, v.Position.Y));
                if (v == _startVertex) break;
            }
            return points;
        }

        /// <summary>
        /// Counts steps around the ring until it returns to the start, so a single self-linked
        /// vertex counts 1. A broken ring throws.
        /// </summary>
        public int Count()
        {
            int count = 0;
            Vertex v = _startVertex;
            while (true)
            {
                v = v.Next;
                if (v == null) throw new NullReferenceException();
                count++;
                if (v == _startVertex) return count;
            }
        }
        public List<Vector2> GetVertexPoints()
        {
            List<Vector2> vertexList = new List<Vector2>();
            Vertex v = _startVertex;
            do
            {
                if (v == null) throw new NullReferenceException();
                vertexList.Add(new Vector2(v.Position.X, v.Position.Y));
                v = v.Next;
            }
            while (v != _startVertex);
            // The start vertex appears both as the first ring item and once more here, so the list
            // is closed on its first point.
            vertexList.Add(new Vector2(_startVertex.Position.X, _startVertex.Position.Y));
            return vertexList;
        }

        /// <summary>
        /// Returns the first vertex, walking from the start, whose Prev, self and Next fail
        /// MeshTools.LeftOn. A null result means every vertex passed, which Split treats as convex.
        /// </summary>
        public Vertex FindConcaveVertex()
        {
            Vertex vertex = _startVertex;
            do
            {
                if (!MeshTools.LeftOn(vertex.Prev.Position, vertex.Position, vertex.Next.Position))
                {
                    return vertex;
                }
                vertex = vertex.Next;
            }
            while (vertex != _startVertex);
            return null;
        }
        /// <summary>
        /// Returns null when a reflex vertex exists but no vertex forms a MeshTools.Diagonal with
        /// it.
        /// </summary>
        public List<Convex> Split()
        {
            List<Convex> convexList = new List<Convex>();

            Vertex reflexVertex = FindConcaveVertex();

            if (reflexVertex == null)
            {
                convexList.Add(new Convex(this));
                return convexList;
            }

            Vertex gate = null;
            Vertex prev = _startVertex;

            do
            {
                if (MeshTools.Diagonal(prev, reflexVertex))
                {
                    gate = prev;
                    break;
                }
                prev = prev.Next;
            }
            while (prev != _startVertex);

            if (gate == null)
            {
                return null;
            }

            Vertex gateOriginNext = gate.Next;
            Vertex reflexVertexPrev = reflexVertex.Prev;

            // Cutting ring A B C D E F with reflex D and gate A gives A→D→E→F→A here. The
            // duplicates below form the second ring D'→A'→B→C→D'.
            gate.Next = reflexVertex;
            reflexVertex.Prev = gate;

            Vertex gateDup = new Vertex(gate.Position);
            Vertex reflexVertexDup = new Vertex(reflexVertex.Position);

            gateDup.Prev = reflexVertexDup;
            reflexVertexDup.Next = gateDup;
            gateDup.Next = gateOriginNext;
            gateOriginNext.Prev = gateDup;
            reflexVertexDup.Prev = reflexVertexPrev;
            reflexVertexPrev.Next = reflexVertexDup;

            Polygon polyon1 = new Polygon(reflexVertex);
            Polygon polyon2 = new Polygon(reflexVertexDup);

            // Each half is split again, so the recursion ends only when a piece has no reflex
            // vertex.
            convexList.AddRange(polyon1.Split());
            convexList.AddRange(polyon2.Split());

            return convexList;
        }
        /// <summary>
        /// Takes the first vertex pair that passes DiagonalWithoutIntersect in both directions. If
        /// no pair passes, neither ring changes.
        /// </summary>
        public void MergeHole(Polygon hole)
        {
            bool canMerge = false;
            Vertex thisMergeVertex = null;
            Vertex holeMergeVertex = null;

            Vertex holeVertex = hole.StartVertex;
            do
            {
                Vertex thisVertex = StartVertex;
                do
                {
                    if (MeshTools.DiagonalWithoutIntersect(thisVertex, holeVertex)
                    && MeshTools.DiagonalWithoutIntersect(holeVertex, thisVertex))
                    {
                        thisMergeVertex = thisVertex;
                        holeMergeVertex = holeVertex;
                        canMerge = true;
                        break;
                    }
                    thisVertex = thisVertex.Next;
                } while (thisVertex != StartVertex);
                if (canMerge) break;
                holeVertex = holeVertex.Next;
            } while (holeVertex != hole.StartVertex);


            if (canMerge)
            {
                Vertex thisNext = thisMergeVertex.Next;
                thisMergeVertex.Next = holeMergeVertex;
                Vertex holePrev = holeMergeVertex.Prev;
                holeMergeVertex.Prev = thisMergeVertex;

                // The hole is walked backwards through Prev, so its vertices enter this ring in
                // reverse order. For outer O1 O2 O3, hole H1 H2 H3 and bridge O1–H1, the result is
                // O1→H1→H3→H2→H1'→O1'→O2→O3.
                Vertex p = holeMergeVertex;
                Vertex v = holePrev;
                while (v != holeMergeVertex)
                {
                    Vertex prevVertex = v.Prev;
                    p.Next = v;
                    v.Prev = p;
                    p = v;
                    v = prevVertex;
                }
                // New duplicates of the two bridge ends close the bridge back to thisNext, since
                // each end vertex is visited twice in the merged ring.
                Vertex vertexdup = new Vertex();
                vertexdup.Position = holeMergeVertex.Position;
                vertexdup.Prev = p;
                p.Next = vertexdup;
                Vertex vertexdup2 = new Vertex();
                vertexdup2.Position = thisMergeVertex.Position;
                vertexdup2.Prev = vertexdup;
                vertexdup.Next = vertexdup2;
                vertexdup2.Next = thisNext;
                thisNext.Prev = vertexdup2;
            }
        }
    }

}
