/*
 * Compact geometry whose position, normal, color, uv, index and draw-range arrays are rented from
 * the shared ArrayPool. A rented array can be longer than requested, so each matching Length field
 * holds the count actually in use, and every loop or copy stops there. An instance is built from
 * counts or from a BufferGeometry, transformed in place, cloned, and turned back into a
 * BufferGeometry with exact-length arrays. Dispose returns the arrays for reuse, so no array may
 * be touched after it.
 */
using AlbeDor.MathLib;
using System;
using System.Buffers;

namespace ThreeJs4Net
{
    public class LightGeometry : IDisposable
    {
        public double[] Position;
        public int PositionLength;
        public double[] Normal;
        public int NormalLength;
        public double[] Color;
        public int ColorLength;
        public double[] Uv;
        public int UvLength;
        public int[] Index;
        public int IndexLength;
        public GeoGrpItem[] DrawRanges;
        public int DrawRangesLength;

        /// <summary>
        /// posCount is a vertex count. Positions, normals and colors take three values per vertex
        /// and uvs take two, so 4 vertices rent at least 12 and 8 entries. Index and draw ranges
        /// are rented only when their counts are positive, and stay null otherwise.
        /// </summary>
        public LightGeometry(int indexCount, int drawRangesCount, int posCount, bool hasNormal, bool hasLineDist, bool hasColor = false, bool hasUv = false)
        {
            if (indexCount > 0)
            {
                IndexLength = indexCount;
                Index = ArrayPool<int>.Shared.Rent(indexCount);
            }

            DrawRangesLength = drawRangesCount;
            if (DrawRangesLength > 0)
            {
                DrawRanges = ArrayPool<GeoGrpItem>.Shared.Rent(DrawRangesLength);
            }

            var posLen = PositionLength = posCount * 3;
            Position = ArrayPool<double>.Shared.Rent(PositionLength);
            if (hasNormal)
            {
                NormalLength = posLen;
                Normal = ArrayPool<double>.Shared.Rent(NormalLength);
            }
            if (hasColor)
            {
                ColorLength = posLen;
                Color = ArrayPool<double>.Shared.Rent(ColorLength);
            }
            if (hasUv)
            {
                UvLength = posCount * 2;
                Uv = ArrayPool<double>.Shared.Rent(UvLength);
            }
        }

        /// <summary>
        /// Takes the counts and which attributes are present from geo, then copies geo's data into
        /// the rented arrays.
        /// </summary>
        public LightGeometry(BufferGeometry geo) : this(geo.index?.count ?? 0, geo.groups.Count, geo.attributes.position.count,
            geo.attributes.normal != null, geo.attributes.lineDistance != null, geo.attributes.color != null, geo.attributes.uv != null)
        {
            if (Index != null)
            {
                for (int i = 0; i < geo.index.intArray.Length; i++)
                {
                    Index[i] = geo.index.intArray[i];
                }
            }
            if (DrawRanges != null)
            {
                for (int i = 0; i < geo.groups.Length; i++)
                {
                    var grp = geo.groups[i];
                    DrawRanges[i] = new GeoGrpItem { Start = grp.Start, Count = grp.Count, MaterialIndex = grp.MaterialIndex };
                }
            }
            else
            {
                // When geo has no groups, one range is built that covers the whole index. For a
                // 6-entry index this is Start 0, Count 6, material 0.
                DrawRangesLength = 1;
                DrawRanges = ArrayPool<GeoGrpItem>.Shared.Rent(DrawRangesLength);
                DrawRanges[0] = new GeoGrpItem { Start = 0, Count = IndexLength, MaterialIndex = 0 };
            }
            if (Position != null)
            {
                // Copies only the PositionLength entries in use, not the whole rented array.
                Array.Copy(geo.attributes.position.array, Position, PositionLength);
            }
            if (Normal != null)
            {
                Array.Copy(geo.attributes.normal.array, Normal, NormalLength);
            }
            if (Color != null)
            {
                Array.Copy(geo.attributes.color.array, Color, ColorLength);
            }
            if (Uv != null)
            {
                Array.Copy(geo.attributes.uv.array, Uv, UvLength);
            }
        }

        /// <summary>
        /// Adds the offset to every x, y, z triple in place and returns this for chaining.
        /// </summary>
        public LightGeometry Translate(double x, double y, double z)
        {
            for (int i = 0; i < PositionLength; i += 3)
            {
                Position[i] += x;
                Position[i + 1] += y;
                Position[i + 2] += z;
            }
            return this;
        }

        public LightGeometry Translate(Vector3 p)
        {
            return Translate(p.X, p.Y, p.Z);
        }

        public LightGeometry ApplyMatrix(Matrix4 matrix)
        {
            // The scratch vector and matrix come from the current thread's context and are reused
            // on each call instead of being allocated.
            Vector3 _vector = ThreadContext.GetCurrThreadContext().Vector3;
            Matrix3 _m3 = ThreadContext.GetCurrThreadContext().Matrix3Ctx._m3;

            // Positions take the full matrix, including translation. Normals take the normal
            // matrix derived from it, which keeps them perpendicular to surfaces under non-uniform
            // scale.
            _m3.GetNormalMatrix(matrix);
            for (int i = 0; i < PositionLength; i += 3)
            {
                _vector.FromArray(Position, i);
                _vector.ApplyMatrix4(matrix);
                _vector.ToArray(Position, i);

                if (Normal != null)
                {
                    _vector.FromArray(Normal, i);
                    _vector.ApplyMatrix3(_m3);
                    _vector.ToArray(Normal, i);
                }
            }
            return this;
        }

        /// <summary>
        /// Leaves the geometry unchanged and returns it.
        /// </summary>
        public LightGeometry ComputeLineDistances(bool isSeg)
        {
            return this;
        }

        public LightGeometry Clone()
        {
            // PositionLength / 3 recovers the vertex count, so the clone rents arrays of the same
            // logical sizes. Only the entries in use are copied.
            LightGeometry ret = new LightGeometry(IndexLength, DrawRangesLength, PositionLength / 3, Normal != null, false,
                                                  Color != null, Uv != null);
            if (Position != null)
            {
                Array.Copy(Position, ret.Position, PositionLength);
            }
            if (Normal != null)
            {
                Array.Copy(Normal, ret.Normal, NormalLength);
            }
            if (Color != null)
            {
                Array.Copy(Color, ret.Color, ColorLength);
            }
            if (Uv != null)
            {
                Array.Copy(Uv, ret.Uv, UvLength);
            }
            if (Index != null)
            {
                Array.Copy(Index, ret.Index, IndexLength);
            }
            if (DrawRanges != null)
            {
                Array.Copy(DrawRanges, ret.DrawRanges, DrawRangesLength);
            }
            return ret;
        }

        /// <summary>
        /// Attribute and index data are copied into fresh arrays cut to the logical lengths, so the
        /// result doesn't refer to the pooled arrays.
        /// </summary>
        public BufferGeometry ToBufferGeo()
        {
            BufferGeometry geo = new BufferGeometry();
            if (Position != null)
            {
                geo.attributes.position = ow(Position, PositionLength, 3);
            }
            if (Normal != null)
            {
                geo.attributes.normal = ow(Normal, NormalLength, 3);
            }
            if (Color != null)
            {
                geo.attributes.color = ow(Color, ColorLength, 3);
            }
            if (Uv != null)
            {
                geo.attributes.uv = ow(Uv, UvLength, 2);
            }
            if (Index != null)
            {
                int[] indexArr = new int[IndexLength];
                for (int i = 0; i < IndexLength; i++)
                {
                    indexArr[i] = Index[i];
                }
                geo.setIndex(indexArr);
            }
            if (DrawRanges != null)
            {
                for (int i = 0; i < DrawRangesLength; i++)
                {
                    geo.groups.Add(DrawRanges[i]);
                }
            }
            return geo;
        }

        /// <summary>
        /// Returns each rented array to its pool, then clears the reference and sets the length to
        /// zero. A second call finds nulls and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Position != null)
            {
                ArrayPool<double>.Shared.Return(Position);
                Position = null;
                PositionLength = 0;
            }
            if (Normal != null)
            {
                ArrayPool<double>.Shared.Return(Normal);
                Normal = null;
                NormalLength = 0;
            }
            if (Color != null)
            {
                ArrayPool<double>.Shared.Return(Color);
                Color = null;
                ColorLength = 0;
            }
            if (Uv != null)
            {
                ArrayPool<double>.Shared.Return(Uv);
                Uv = null;
                UvLength = 0;
            }
            if (Index != null)
            {
                ArrayPool<int>.Shared.Return(Index);
                Index = null;
                IndexLength = 0;
            }
            if (DrawRanges != null)
            {
                ArrayPool<GeoGrpItem>.Shared.Return(DrawRanges);
                DrawRanges = null;
                DrawRangesLength = 0;
            }
        }

        /// <summary>
        /// Copies the first len values into a new exact-size array and wraps it as a float
        /// attribute with itemSize components per element.
        /// </summary>
        static internal BufferAttribute ow(double[] data, int len, int itemSize, bool isNormalized = false)
        {
            double[] newData = new double[len];
            Array.Copy(data, newData, len);
            return new Float32BufferAttribute(newData, itemSize, isNormalized);
        }
    }
}
