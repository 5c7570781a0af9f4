using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ThreeJs4Net;
using ThreeJs4Net.Materials;
using AlbeDor.MathLib;
using OpenTK.Graphics.OpenGL4;
using System.Buffers;

namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>
    /// Buffer manager for batch object creation (supports direct vertex copying)
    /// </summary>
    public class BufferManager : IDisposable
    {
        /// <summary>
        /// Attributes required for vertex analysis
        /// </summary>
        public HashSet<string> AnalyzeRequiredAttributes(IGeometry geoObj)
        {
            var requiredAttributes = new HashSet<string> { "position" };

            var geometry = geoObj.getGeometry();
            if (geometry != null)
            {
                if (geometry.getAttribute("normal") != null)
                    requiredAttributes.Add("normal");
                if (geometry.getAttribute("uv") != null)
                    requiredAttributes.Add("uv");
                if (geometry.getAttribute("color") != null)
                    requiredAttributes.Add("color");
            }

            return requiredAttributes;
        }

        private bool _disposed;

        public bool SupportDSA;

        public bool HasCheckDSA;

        private void CheckDSA()
        {
            bool CheckByExtension()
            {
                string extensions = GL.GetString(StringName.Extensions);
                if (string.IsNullOrEmpty(extensions))
                    return false;
                return extensions.Contains("GL_ARB_direct_state_access");
            }

            bool CheckByVersion()
            {
                string version = GL.GetString(StringName.Version);
                if (string.IsNullOrEmpty(version))
                    return false;

                // 使用正则表达式解析版本号
                Regex regex = new Regex(@"(\d+)\.(\d+)");
                Match match = regex.Match(version);

                if (!match.Success || match.Groups.Count < 3)
                    return false;

                if (int.TryParse(match.Groups[1].Value, out int major) &&
                    int.TryParse(match.Groups[2].Value, out int minor))
                {
                    return major > 4 || (major == 4 && minor >= 5);
                }

                return false;
            }

            if (HasCheckDSA == false)
            {
                HasCheckDSA = true;
                SupportDSA = CheckByVersion() || CheckByExtension();
            }
        }

        /// <summary>
        /// Create vertex buffers (supports direct vertex copying)
        /// </summary>
        public VertexBuffers CreateBuffers(int vertexCapacity, int indexCapacity, HashSet<string> requiredAttributes)
        {
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfDisposed(_disposed, nameof(BufferManager));

            try
            {
                var buffers = new VertexBuffers();
                CheckDSA();

                if (SupportDSA)
                {
                    CreateBuffersDSA(vertexCapacity, indexCapacity, buffers, requiredAttributes);
                }
                else
                {
                    // Create vertex buffers
                    buffers.Position = new GLBufferWrapper(vertexCapacity, itemSize: 3, bufferTarget: (int)BufferTarget.ArrayBuffer);
                    if (requiredAttributes.Contains("normal"))
                        buffers.Normal = new GLBufferWrapper(vertexCapacity, itemSize: 3, bufferTarget: (int)BufferTarget.ArrayBuffer);
                    if (requiredAttributes.Contains("uv"))
                        buffers.UV = new GLBufferWrapper(vertexCapacity, itemSize: 2, bufferTarget: (int)BufferTarget.ArrayBuffer);
                    if (requiredAttributes.Contains("massivetag"))
                        buffers.MassivTag = new GLBufferWrapper(vertexCapacity, itemSize: 1, bufferTarget: (int)BufferTarget.ArrayBuffer, dataType: (int)VertexAttribPointerType.UnsignedInt);

                    // Create index buffer
                    if (indexCapacity > 0)
                    {
                        buffers.Index = new GLBufferWrapper(indexCapacity, itemSize: 1, bufferTarget: (int)BufferTarget.ElementArrayBuffer, dataType: (int)VertexAttribPointerType.UnsignedInt, isIndexBuffer: true);
                    }
                }

                return buffers;
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("CreateBuffers", $"Failed to create buffers: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Create buffers using DSA
        /// </summary>
        private void CreateBuffersDSA(int vertexCapacity, int indexCapacity, VertexBuffers buffers, HashSet<string> requiredAttributes)
        {
            var requiredBuffers = new uint[requiredAttributes.Count + 1];
            GL.CreateBuffers(requiredBuffers.Length, requiredBuffers);

            int index = 0;
            buffers.Position = WrapperGLBufferDSA(requiredBuffers[index++], vertexCapacity, itemSize: 3, bufferTarget: (int)BufferTarget.ArrayBuffer);
            if (requiredAttributes.Contains("normal"))
                buffers.Normal = WrapperGLBufferDSA(requiredBuffers[index++], vertexCapacity, itemSize: 3, bufferTarget: (int)BufferTarget.ArrayBuffer);
            if (requiredAttributes.Contains("uv"))
                buffers.UV = WrapperGLBufferDSA(requiredBuffers[index++], vertexCapacity, itemSize: 2, bufferTarget: (int)BufferTarget.ArrayBuffer);
            if (requiredAttributes.Contains("massivetag"))
                buffers.MassivTag = WrapperGLBufferDSA(requiredBuffers[index++], vertexCapacity, itemSize: 1, bufferTarget: (int)BufferTarget.ArrayBuffer, dataType: (int)VertexAttribPointerType.UnsignedInt);

            // Create index buffer
            if (indexCapacity > 0)
            {
                buffers.Index = WrapperGLBufferDSA(requiredBuffers[index++], indexCapacity, itemSize: 1, bufferTarget: (int)BufferTarget.ElementArrayBuffer, dataType: (int)VertexAttribPointerType.UnsignedInt, isIndexBuffer: true);
            }
        }

        public GLBufferWrapper WrapperGLBufferDSA(uint buffer, int capacity, int itemSize, int bufferTarget, int dataType = (int)VertexAttribPointerType.Float, bool isIndexBuffer = false)
        {
            int size = GetSize(dataType);
            int usage = isIndexBuffer ? (int)BufferUsageHint.StreamDraw : (int)BufferUsageHint.StaticDraw;
            int byteLength = capacity * itemSize * size;
            GL.NamedBufferData((int)buffer, byteLength, IntPtr.Zero, (BufferUsageHint)usage);
            return new GLBufferWrapper(new GLBufferAttribute((int)buffer, dataType, itemSize, size, capacity) { usage = usage }, bufferTarget, isIndexBuffer);
        }

        private int GetSize(int dataType)
        {
            int size = sizeof(float);
            switch (dataType)
            {
                case (int)VertexAttribPointerType.UnsignedByte:
                case (int)VertexAttribPointerType.Byte: size = 1; break;
                case (int)VertexAttribPointerType.UnsignedShort:
                case (int)VertexAttribPointerType.Short: size = 2; break;
            }

            return size;
        }

        /// <summary>
        /// Move vertex data (supports same-buffer data reordering)
        /// </summary>
        public void MoveVertexData(VertexBuffers buffers, int fromOffset, int toOffset, int vertexCount)
        {
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfDisposed(_disposed, nameof(BufferManager));

            if (fromOffset == toOffset || vertexCount <= 0)
                return;

            try
            {
                // Handle Position buffer (item size=3)
                if (buffers.Position != null)
                {
                    MoveBufferData(buffers.Position,
                        fromOffset * 3, toOffset * 3, vertexCount * 3);
                }

                // Handle Normal buffer
                if (buffers.Normal != null)
                {
                    MoveBufferData(buffers.Normal, fromOffset * 3, toOffset * 3, vertexCount * 3);
                }

                // Handle UV buffer (item size=2)
                if (buffers.UV != null)
                {
                    MoveBufferData(buffers.UV, fromOffset * 2, toOffset * 2, vertexCount * 2);
                }

                // Handle Massive tag buffer
                if (buffers.MassivTag != null)
                {
                    MoveBufferData(buffers.MassivTag, fromOffset, toOffset, vertexCount);
                }

                // Handle custom attributes
                foreach (var attr in buffers.CustomAttributes.Values)
                {
                    MoveBufferData(attr, fromOffset * 3, toOffset * 3, vertexCount * 3);
                }
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("MoveVertexData", $"Failed to move vertex data: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Move buffer data (low-level operation)
        /// </summary>
        private static void MoveBufferData(GLBufferWrapper buffer, int fromOffset, int toOffset, int elementCount)
        {
            if (fromOffset == toOffset || elementCount <= 0)
                return;

            int affectedNum = System.Math.Max(fromOffset + elementCount, toOffset + elementCount);
            buffer.UpdateRegionWithMapping(affectedNum, 0, (mappedSpan) =>
            {
                // Use Span.Slice for efficient data copying in mapped space
                Span<float> sourceSpan = mappedSpan.Slice(fromOffset, elementCount);
                Span<float> targetSpan = mappedSpan.Slice(toOffset, elementCount);

                // Source and target may overlap, need to check if overlapping
                // Check if ranges overlap (source and target are in the same mapped space)
                if (fromOffset < toOffset && fromOffset + elementCount > toOffset)
                {
                    // If source and target overlap, copy backwards
                    for (int i = elementCount - 1; i >= 0; i--)
                    {
                        targetSpan[i] = sourceSpan[i];
                    }
                }
                else
                {
                    // Otherwise copy forwards
                    sourceSpan.CopyTo(targetSpan);
                }
            });
        }

        /// <summary>
        /// Get object vertex count
        /// </summary>
        public int GetVertexCount(IGeometry geoObj)
        {
            var geometry = geoObj.getGeometry();
            if (geometry != null)
            {
                var positionAttr = geometry.getAttribute("position");
                return positionAttr?.count ?? 0;
            }
            return 0;
        }

        /// <summary>
        /// Get object index count
        /// </summary>
        public int GetIndexCount(IGeometry geoObj)
        {
            var geometry = geoObj.getGeometry();
            if (geometry != null)
            {
                return geometry.index?.count ?? 0;
            }
            return 0;
        }

        /// <summary>
        /// Get index count (compatible with Mesh type)
        /// </summary>
        public int GetIndexCount(Mesh mesh) => GetIndexCount(mesh as IGeometry);

        /// <summary>
        /// Batch write vertex data (suitable for batch operations - using ObjectMapping)
        /// </summary>
        public void WriteBatchVertexData<TObject, TMapping>(VertexBuffers buffers, IReadOnlySet<TMapping> vertexRequests)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfDisposed(_disposed, nameof(BufferManager));
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(buffers, nameof(buffers));
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(vertexRequests, nameof(vertexRequests));

            if (vertexRequests.Count == 0)
                return;

            try
            {
                // Calculate global update range (minimize subsequent update ranges)
                var (positionUpdateRange, normalUpdateRange, uvUpdateRange, _) = CalculateVertexUpdateRanges<TObject, TMapping>(vertexRequests);

                // 3. Write Position buffer (Vector3, 3 floats)
                if (buffers.Position != null && positionUpdateRange.Length() > 0)
                {
                    BatchUpdatePositionDataFromVertexRequests<TObject, TMapping>(buffers.Position, vertexRequests, positionUpdateRange);
                }

                // 4. Write Normal buffer (Vector3, 3 floats, consistent with Position)
                if (buffers.Normal != null && normalUpdateRange.Length() > 0)
                {
                    BatchUpdateNormalDataFromVertexRequests<TObject, TMapping>(buffers.Normal, vertexRequests, normalUpdateRange);
                }

                // 5. Write UV buffer (Vector2, 2 floats per vertex)
                if (buffers.UV != null && uvUpdateRange.Length() > 0)
                {
                    BatchUpdateUVDataFromVertexRequests<TObject, TMapping>(buffers.UV, vertexRequests, uvUpdateRange);
                }
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("WriteBatchVertexData", $"Failed to write batch vertex data: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Batch write MassiveTag data (update only MassiveTag when selection state changes)
        /// </summary>
        public void WriteBatchMassiveTagData<TObject, TMapping>(VertexBuffers buffers, IReadOnlySet<TMapping> massiveTagRequests)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfDisposed(_disposed, nameof(BufferManager));
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(buffers, nameof(buffers));
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(massiveTagRequests, nameof(massiveTagRequests));

            if (massiveTagRequests.Count == 0)
                return;

            try
            {
                // Calculate global update range (minimize subsequent update ranges)
                var (_, _, _, massiveUpdateRange) = CalculateVertexUpdateRanges<TObject, TMapping>(massiveTagRequests);

                // Write MassiveTag buffer (pure massive tag data, no transformation needed)
                if (buffers.MassivTag != null && massiveUpdateRange.Length() > 0)
                {
                    BatchUpdateMassiveTagFromVertexRequests<TObject, TMapping>(buffers.MassivTag, massiveTagRequests, massiveUpdateRange);
                }
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("WriteBatchMassiveTagData", $"Failed to write batch massive tag data: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Calculate vertex attribute global update range
        /// </summary>
        private static (Range positionUpdateRange, Range normalUpdateRange, Range uvUpdateRange, Range massiveTagUpdateRange)
            CalculateVertexUpdateRanges<TObject, TMapping>(IReadOnlySet<TMapping> requests)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            if (requests.Count == 0)
                return (Range.All, Range.All, Range.All, Range.All);

            // Calculate vertex offset range (considering vertex size changes)
            int minVertexOffset = requests.Min(r => r.VertexOffset);
            int maxVertexOffset = requests.Max(r => r.VertexOffset + r.VertexCount);

            // Calculate vertex offset range (considering different vertex attributes have different dimensions)
            int positionStart = minVertexOffset * 3;
            int positionEnd = maxVertexOffset * 3;
            var positionRange = positionStart..positionEnd;
            var normalRange = positionRange; // Same layout as Position

            int uvStart = minVertexOffset * 2;
            int uvEnd = maxVertexOffset * 2;
            var uvRange = uvStart..uvEnd;

            // Massive tag range (consistent with vertex count)
            var massiveTagRange = minVertexOffset..maxVertexOffset;

            return (positionRange, normalRange, uvRange, massiveTagRange);
        }

        /// <summary>
        /// Batch rearrange indices - fully utilize ObjectMapping information
        /// </summary>
        public void BatchReorganizeIndices(GLBufferWrapper indexBuffer, IReadOnlyList<IndexReorganizeOperation> operations, int totalIndexCount)
        {
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfDisposed(_disposed, nameof(BufferManager));
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(indexBuffer, nameof(indexBuffer));
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(operations, nameof(operations));

            if (operations.Count == 0 || totalIndexCount <= 0)
                return;

            try
            {
                indexBuffer.UpdateRegionWithMappingUInt(totalIndexCount, 0, (mappedSpan) =>
                {
                    foreach (var operation in operations)
                    {
                        var indexData = operation.SourceObject.getGeometry()?.index?.intArray;
                        if (indexData == null) continue;

#if !UnitTest
                        if (operation.SourceObject is Mesh mesh && (operation.WorldMatrix.Determinant() < 0))
                        {
                            for (int i = 0; i < operation.IndexCount; i += 3)
                            {
                                int sourceIndex = operation.SourceIndexStart + i;
                                if (sourceIndex >= indexData.Length) continue;

                                int targetIndex = operation.TargetIndexOffset + i;
                                if (targetIndex + 2 >= mappedSpan.Length) continue;

                                mappedSpan[targetIndex + 1] = (uint)(indexData[sourceIndex + 1] + operation.VertexOffset);
                                mappedSpan[targetIndex + 0] = (uint)(indexData[sourceIndex + 2] + operation.VertexOffset);
                                mappedSpan[targetIndex + 2] = (uint)(indexData[sourceIndex + 0] + operation.VertexOffset);
                            }
                        }
                        else
#endif
                        {
                            for (int i = 0; i < operation.IndexCount; i++)
                            {
                                int sourceIndex = operation.SourceIndexStart + i;
                                if (sourceIndex >= indexData.Length) continue;

                                int targetIndex = operation.TargetIndexOffset + i;
                                if (targetIndex >= mappedSpan.Length) continue;

                                // Use VertexCount for index validation
                                int originalIndex = indexData[sourceIndex];
                                int mappedIndex = originalIndex + operation.VertexOffset;

                                // Validate if index is within valid range of mapped object
                                if (originalIndex < 0 || originalIndex >= operation.VertexCount)
                                {
                                    throw new IndexOutOfRangeException($"Index {originalIndex} is out of range for vertex count {operation.VertexCount}");
                                }

                                mappedSpan[targetIndex] = (uint)mappedIndex;
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("BatchReorganizeIndices", $"Failed to batch reorganize indices: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Expand index buffer capacity
        /// </summary>
        public void ExpandIndexBuffer(VertexBuffers buffers, int newIndexCapacity)
        {
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfDisposed(_disposed, nameof(BufferManager));
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(buffers, nameof(buffers));

            if (buffers.Index == null)
            {
                throw new InvalidOperationException("Index buffer not initialized");
            }

            try
            {
                buffers.Index.ExpandCapacity(newIndexCapacity);
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("ExpandIndexBuffer", $"Failed to expand index buffer: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Copy index buffer data
        /// </summary>
        private void CopyIndexBufferData(GLBufferWrapper sourceBuffer, GLBufferWrapper targetBuffer, int indexCount)
        {
            try
            {
                // Create temporary buffer to save data
                uint[] tempData = new uint[indexCount];

                // Read data from source buffer
                sourceBuffer.UpdateRegionWithMappingUInt(indexCount, 0, (sourceSpan) =>
                {
                    sourceSpan.CopyTo(tempData);
                });

                // Write data to target buffer
                targetBuffer.UpdateRegionWithMappingUInt(indexCount, 0, (targetSpan) =>
                {
                    tempData.AsSpan().CopyTo(targetSpan);
                });

                Console.WriteLine($"Copied {indexCount} indices to new buffer");
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("CopyIndexBufferData", $"Failed to copy index buffer data: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Calculate object memory usage (including indices)
        /// </summary>
        public long CalculateMeshMemoryUsage(Mesh mesh)
        {
            var geometry = mesh?.geometry;
            if (geometry == null) return 0;

            long memory = 0;

            // Vertex attributes
            int vertexCount = GetVertexCount(mesh);
            int indexCount = GetIndexCount(mesh);

            // Position (3 floats)
            memory += vertexCount * 3 * sizeof(float);

            // Normal (3 floats)
            if (geometry.getAttribute("normal") != null)
                memory += vertexCount * 3 * sizeof(float);

            // UV (2 floats)
            if (geometry.getAttribute("uv") != null)
                memory += vertexCount * 2 * sizeof(float);

            // Index (1 uint)
            memory += indexCount * sizeof(uint);

            return memory;
        }

        /// <summary>
        /// Update specified range of mapped region using OpenGL capabilities
        /// </summary>
        private unsafe void UpdateRegionWithMappingDSA<T>(GLBufferWrapper bufferWrapper, int length, int offset, FillBufferAction<T> fillAction) where T : unmanaged
        {
            int size = GetSize(bufferWrapper.DataType);

            // Calculate byte byteOffset and length
            int byteRegionOffset = offset * size;
            int byteRegionLength = length * size;

            var flags = BufferAccessMask.MapReadBit | BufferAccessMask.MapWriteBit;

            var gramBufferID = (uint)bufferWrapper.GLBufferObject;

            // Map the specified region directly
            IntPtr mappedPtr = GL.MapNamedBufferRange(gramBufferID,
                (IntPtr)byteRegionOffset, byteRegionLength, flags);

            if (mappedPtr != IntPtr.Zero)
            {
                try
                {
                    var mappedSpan = new Span<T>(mappedPtr.ToPointer(), length);
                    fillAction(mappedSpan);
                }
                finally
                {
                    GL.UnmapNamedBuffer(gramBufferID);
                }
            }

            // Mark buffer for update
            bufferWrapper.GLAttribute.needsUpdate = true;
        }

        /// <summary>
        /// Batch update Position data from vertex requests (efficient range update)
        /// </summary>
        private void BatchUpdatePositionDataFromVertexRequests<TObject, TMapping>(GLBufferWrapper buffer,
            IReadOnlySet<TMapping> requests, Range updateRange)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            int elementCount = updateRange.Length();

            if (SupportDSA)
            {
                UpdateRegionWithMappingDSA<float>(buffer, elementCount, updateRange.Start.Value, (mappedSpan) =>
                {
                    WritePositionDataToMappedSpan<TObject, TMapping>(mappedSpan, requests, updateRange);
                });
            }
            else
            {
                buffer.UpdateRegionWithMapping(elementCount, updateRange.Start.Value, (mappedSpan) =>
                {
                    WritePositionDataToMappedSpan<TObject, TMapping>(mappedSpan, requests, updateRange);
                });
            }
        }

        private static void WritePositionDataToMappedSpan<TObject, TMapping>(Span<float> mappedSpan,
            IReadOnlySet<TMapping> requests, Range updateRange)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            var worldPos = new Vector3();

            foreach (var request in requests)
            {
                // Get vertex position data
                var positions = request.SourceGeometry?.getAttribute("position")?.arrObj as double[];
                if (positions == null) continue;

                // VertexRange.Start: Vertex start address, need to multiply by 3 to get Buffer offset
                int bufferOffsetBase = request.VertexOffset * 3 - updateRange.Start.Value;

                // Write Position data to mapped memory - fully utilize ObjectMapping information
                for (int i = 0; i < request.VertexCount; i++)
                {
                    worldPos.Set(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);

                    // Apply the world matrix to transform vertices
                    worldPos = worldPos.ApplyMatrix4(request.WorldMatrix);

                    int bufferOffset = bufferOffsetBase + i * 3;
                    mappedSpan[bufferOffset] = (float)worldPos.X;
                    mappedSpan[bufferOffset + 1] = (float)worldPos.Y;
                    mappedSpan[bufferOffset + 2] = (float)worldPos.Z;
                }
            }
        }

        /// <summary>
        /// Batch update Normal data from vertex requests (efficient range update)
        /// </summary>
        private void BatchUpdateNormalDataFromVertexRequests<TObject, TMapping>(GLBufferWrapper buffer,
            IReadOnlySet<TMapping> requests, Range updateRange)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            int elementCount = updateRange.End.Value - updateRange.Start.Value;

            if (SupportDSA)
            {
                UpdateRegionWithMappingDSA<float>(buffer, elementCount, updateRange.Start.Value, (mappedSpan) =>
                {
                    WriteNormalDataToMappedSpan<TObject, TMapping>(mappedSpan, requests, updateRange);
                });
            }
            else
            {
                buffer.UpdateRegionWithMapping(elementCount, updateRange.Start.Value, (mappedSpan) =>
                {
                    WriteNormalDataToMappedSpan<TObject, TMapping>(mappedSpan, requests, updateRange);
                });
            }
        }

        private static void WriteNormalDataToMappedSpan<TObject, TMapping>(Span<float> mappedSpan,
            IReadOnlySet<TMapping> requests, Range updateRange)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            var worldNormal = new Vector3();
            foreach (var request in requests)
            {
                // Get vertex Normal data
                var normalData = request.SourceGeometry?.getAttribute("normal")?.arrObj as double[];
                if (normalData == null) continue;

                // Normal transformation needs to use normal matrix
                var normalMatrix = new Matrix3().GetNormalMatrix(request.WorldMatrix);

                // VertexRange.Start: Vertex start address, need to multiply by 3 to get Buffer offset
                int bufferOffsetBase = request.VertexOffset * 3 - updateRange.Start.Value;

                // Write Normal data to mapped memory - fully utilize ObjectMapping information
                for (int i = 0; i < request.VertexCount; i++)
                {
                    worldNormal.Set(normalData[i * 3], normalData[i * 3 + 1], normalData[i * 3 + 2]);

                    // Apply the normal matrix
                    worldNormal.ApplyMatrix3(normalMatrix);

                    int bufferOffset = bufferOffsetBase + i * 3;
                    mappedSpan[bufferOffset] = (float)worldNormal.X;
                    mappedSpan[bufferOffset + 1] = (float)worldNormal.Y;
                    mappedSpan[bufferOffset + 2] = (float)worldNormal.Z;
                }
            }
        }

        /// <summary>
        /// Batch update UV data from vertex requests (efficient range update)
        /// </summary>
        private void BatchUpdateUVDataFromVertexRequests<TObject, TMapping>(GLBufferWrapper buffer,
            IReadOnlySet<TMapping> requests, Range updateRange)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            int elementCount = updateRange.End.Value - updateRange.Start.Value;

            if (SupportDSA)
            {
                UpdateRegionWithMappingDSA<float>(buffer, elementCount, updateRange.Start.Value, (mappedSpan) =>
                {
                    WriteUVDataToMappedSpan<TObject, TMapping>(mappedSpan, requests, updateRange);
                });
            }
            else
            {
                buffer.UpdateRegionWithMapping(elementCount, updateRange.Start.Value, (mappedSpan) =>
                {
                    WriteUVDataToMappedSpan<TObject, TMapping>(mappedSpan, requests, updateRange);
                });
            }
        }

        private static void WriteUVDataToMappedSpan<TObject, TMapping>(Span<float> mappedSpan,
            IReadOnlySet<TMapping> requests, Range updateRange)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            foreach (var request in requests)
            {
                // Get vertex UV data
                var uvData = request.SourceGeometry?.getAttribute("uv")?.arrObj as double[];
                if (uvData == null) continue;

                int bufferOffsetBase = request.VertexOffset * 2 - updateRange.Start.Value;
                // VertexRange.Length: Vertex count * 2 = UV data count, need to copy all UV data
                int uvCount = System.Math.Min(request.VertexCount * 2, uvData.Length);
                Span<double> uvSpan = uvData.AsSpan(0, uvCount);
                Span<float> uvBuffer = mappedSpan.Slice(bufferOffsetBase, uvCount);
                for (int i = 0; i < uvCount; i++)
                {
                    uvBuffer[i] = (float)uvSpan[i];
                }
            }
        }

        /// <summary>
        /// Batch update MassiveTag data from vertex requests (efficient range update)
        /// </summary>
        private void BatchUpdateMassiveTagFromVertexRequests<TObject, TMapping>(GLBufferWrapper buffer,
            IReadOnlySet<TMapping> requests, Range updateRange)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            int elementCount = updateRange.End.Value - updateRange.Start.Value;

            if (SupportDSA)
            {
                UpdateRegionWithMappingDSA<uint>(buffer, elementCount, updateRange.Start.Value, (mappedSpan) =>
                {
                    WriteMassiveTagDataToMappedSpan<TObject, TMapping>(mappedSpan, requests, updateRange);
                });
            }
            else
            {
                buffer.UpdateRegionWithMappingUInt(elementCount, updateRange.Start.Value, (mappedSpan) =>
                {
                    WriteMassiveTagDataToMappedSpan<TObject, TMapping>(mappedSpan, requests, updateRange);
                });
            }
        }

        private static void WriteMassiveTagDataToMappedSpan<TObject, TMapping>(Span<uint> mappedSpan,
            IReadOnlySet<TMapping> requests, Range updateRange)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            foreach (var request in requests)
            {
                var obj = (Object3D)request.SourceObject;

                bool isVisible = IsObjectFullyVisible<TObject, TMapping>(obj);

                uint highlightFlag = obj.IsHighLight ? 1u : 0u;
                uint grayFlag = obj.IsGrayShow ? 1u : 0u;

                // Generate massive tag flag:  
                // Bit0: Visibility, Bit1: High light, Bit2: Gray show  
                uint localFlags = (isVisible ? 1u : 0u) | (highlightFlag << 1) | (grayFlag << 2);

                uint hightLightColor = obj.HighLightColor << 8;

                uint massiveTag = localFlags | hightLightColor;

                int offsetStart = request.VertexOffset - updateRange.Start.Value;
                int elementCount = request.VertexCount;

                var subSpan = mappedSpan.Slice(offsetStart, elementCount);
                for (int i = 0; i < elementCount; i++)
                {
                    subSpan[i] = massiveTag;
                }
            }
        }

        /// <summary>  
        /// Check if object and all its ancestor nodes are fully visible  
        /// </summary>  
        internal static bool IsObjectFullyVisible<TObject, TMapping>(Object3D obj)
            where TObject : Object3D, IGeometry, IMaterialObject
            where TMapping : ObjectMapping<TObject>
        {
            bool visibility = obj.visible;

            // Traverse up parent chain to check visibility  
            Object3D p = obj.parent;
            while (visibility && p != null)
            {
                visibility = p.visible;
                p = p.parent;
            }

            return visibility;
        }

        #region Dispose Pattern Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                _disposed = true;
            }
        }

        ~BufferManager()
        {
            Dispose(false);
        }
        #endregion
    }

    /// <summary>
    /// Buffer operation exception
    /// </summary>
    public class BufferOperationException : MassiveModelManagerException
    {
        public string Operation { get; }

        public BufferOperationException(string operation, string message)
            : base($"Buffer operation '{operation}' failed: {message}")
        {
            Operation = operation;
        }

        public BufferOperationException(string operation, string message, Exception innerException)
            : base($"Buffer operation '{operation}' failed: {message}", innerException)
        {
            Operation = operation;
        }
    }
}
