/*
 * Owns one OpenGL buffer object together with its GLBufferAttribute description. It either wraps
 * an existing attribute or allocates a zero-filled buffer of capacity × itemSize × element-size
 * bytes. Writes go through UpdateRegionWithMapping or UpdateRegionWithMappingUInt, which map a
 * range, hand a span over the mapped memory to a callback, unmap, and flag the attribute for
 * update. ExpandCapacity allocates a larger buffer, copies the old bytes on the GPU and swaps in a
 * new attribute; the accessors read through GLAttribute, so they follow the swap. Steps that bind
 * the buffer to its own target put the previous binding back afterwards, and Dispose deletes
 * whichever buffer is current.
 */
using System;
using OpenTK.Graphics.OpenGL4;

namespace ThreeJs4Net.MassiveModeManager
{
    public class GLBufferWrapper : IDisposable
    {
        public GLBufferAttribute GLAttribute { get; private set; }
        /// <summary>
        /// Exposes GLAttribute through the BufferAttribute type; because it is read on each access,
        /// it reflects the attribute installed by ExpandCapacity.
        /// </summary>
        public BufferAttribute Attribute { get { return GLAttribute; } }
        public int BufferType { get; private set; }
        public int DataType { get { return GLAttribute.type; } }
        public bool IsIndexBuffer { get; private set; }
        /// <summary>
        /// Buffer id read from the current attribute, so after ExpandCapacity it names the new
        /// buffer, not the one created in the constructor.
        /// </summary>
        public int GLBufferObject { get { return GLAttribute.buffer; } }
        public int ElementSize { get { return GLAttribute.elementSize; } }
        /// <summary>
        /// Selects the allocation path in ExpandCapacity: true (set by the wrapping constructor)
        /// uses CreateBuffers/NamedBufferData, false (set by the allocating constructor) uses
        /// GenBuffer plus bind-and-upload.
        /// </summary>
        public bool SupportDSA { get; set; }
        /// <summary>
        /// Index buffers get StreamDraw and everything else StaticDraw; the allocating constructor
        /// and ExpandCapacity both pass this hint when allocating storage.
        /// </summary>
        public int BufferUsge { get { return IsIndexBuffer ? (int)BufferUsageHint.StreamDraw : (int)BufferUsageHint.StaticDraw; } }

        /// <summary>
        /// 直接使用已有的 GLBufferAttribute（用于兼容现有代码）
        /// </summary>
        /// <param name="glAttribute">现有的 GLBufferAttribute</param>
        /// <param name="bufferTarget">缓冲区目标类型</param>
        /// <param name="isIndexBuffer">是否为索引缓冲区</param>
        public GLBufferWrapper(GLBufferAttribute glAttribute, int bufferTarget, bool isIndexBuffer)
        {
            BufferType = bufferTarget;
            GLAttribute = glAttribute;
            IsIndexBuffer = isIndexBuffer;
            SupportDSA = true;
        }

        /// <summary>
        /// 创建新的 GLBufferWrapper
        /// </summary>
        /// <param name="capacity">容量（顶点或索引数量）</param>
        /// <param name="itemSize">每项的分量数（顶点通常为3，索引为1）</param>
        /// <param name="bufferTarget">缓冲类型：ARRAY_BUFFER 或 ELEMENT_ARRAY_BUFFER</param>
        /// <param name="dataType">数据类型：FLOAT 或 UNSIGNED_INT</param>
        public GLBufferWrapper(int capacity, int itemSize, int bufferTarget, int dataType = (int)VertexAttribPointerType.Float, bool isIndexBuffer = false)
        {
            SupportDSA = false;

            BufferType = bufferTarget;
            IsIndexBuffer = isIndexBuffer;
            
            // Bytes per component from GetSize, e.g. capacity 1000, itemSize 3, Float: 1000 × 3 ×
            // 4 = 12000 bytes allocated below.
            int size = GetSize(dataType);
            int buffer = GL.GenBuffer();
            int bytes = capacity * itemSize * size;
            byte[] buttferBytes = new byte[bytes];

            // Remembers what is currently bound to the array or element-array target so the
            // caller's binding is restored after the upload.
            int currentBuffer = GL.GetInteger(BufferType == (int)BufferTarget.ArrayBuffer ? GetPName.ArrayBufferBinding : GetPName.ElementArrayBufferBinding);
            GL.BindBuffer((BufferTarget)bufferTarget, buffer);
            // Uploads a zero-filled array so the whole new buffer starts with defined contents.
            GL.BufferData<byte>((BufferTarget)bufferTarget, bytes, buttferBytes, (BufferUsageHint)BufferUsge);
            GL.BindBuffer((BufferTarget)bufferTarget, currentBuffer);
            // 创建属性对象
            GLAttribute = new GLBufferAttribute(buffer, dataType, itemSize, size, capacity);
            // The usage hint is stored on the attribute so it matches the hint the storage was
            // allocated with.
            GLAttribute.usage = BufferUsge;
        }
        private int GetSize(int dataType)
        {
            // Byte and UnsignedByte map to 1, Short and UnsignedShort to 2, and any other value
            // (Float, Int, UnsignedInt and so on) falls to the default of 4.
            int size = 4;
            switch (dataType)
            {
                case (int)VertexAttribPointerType.Byte:
                case (int)VertexAttribPointerType.UnsignedByte:
                    size = 1; 
                    break;
                case (int)VertexAttribPointerType.Short:
                case (int)VertexAttribPointerType.UnsignedShort:
                    size = 2; 
                    break;
                default: 
                    size = 4;
                    break;
            }
            return size;
        }

        /// <summary>
        /// 更新指定区域的缓冲数据（使用内存映射优化）
        /// </summary>
        /// <param name="length">要更新的float数量</param>
        /// <param name="offset">起始的float偏移</param>
        /// <param name="fillAction">填充回调（在映射内存上填数据）</param>
        public unsafe void UpdateRegionWithMapping(int length, int offset, FillVertexBufferAction fillAction)
        {
            // Offset and length are counted in 4-byte floats, e.g. offset 30 and length 9 map
            // bytes 120 through 155.
            int byteOffset = offset * 4;
            int byteLength = length * 4;

            // MapInvalidateRangeBit lets GL discard the old contents of the mapped range, so the
            // callback must write every element of the span it gets.
            int bufferAccess = (int)(BufferAccessMask.MapWriteBit | BufferAccessMask.MapInvalidateRangeBit);

            int current = GL.GetInteger(BufferType == (int)BufferTarget.ArrayBuffer ? GetPName.ArrayBufferBinding : GetPName.ElementArrayBufferBinding);
            GL.BindBuffer((BufferTarget)BufferType, GLAttribute.buffer);

            // Maps only the requested range of the buffer that is temporarily bound to its own
            // target.
            IntPtr ptr = GL.MapBufferRange((BufferTarget)BufferType, (IntPtr)byteOffset, (IntPtr)byteLength, (BufferAccessMask)bufferAccess);
            // If mapping fails the callback is skipped, but the previous binding is still restored
            // and needsUpdate is still set.
            if (ptr != IntPtr.Zero)
            {
                try
                {
                    // 创建托管内存的 Span
                    Span<float> span = new Span<float>((void*)ptr, length);
                    // 执行用户回调
                    fillAction(span);
                }
                finally
                {
                    // The span points straight into mapped memory, so it is valid only inside the
                    // callback; unmapping in finally releases the mapping even when the callback
                    // throws.
                    GL.UnmapBuffer((BufferTarget)BufferType);
                }
            }
            GL.BindBuffer((BufferTarget)BufferType, current);
            // Tells the rest of the renderer that this attribute's data changed.
            GLAttribute.needsUpdate = true;
        }

        /// <summary>
        /// Same flow as UpdateRegionWithMapping but for index data: length and offset count 4-byte
        /// uint entries and the callback gets a Span&lt;uint&gt;.
        /// </summary>
        public unsafe void UpdateRegionWithMappingUInt(int length, int offset, FillIndexBufferAction fillAction)
        {
            int byteOffset = offset * 4;
            int byteLength = length * 4;

            int bufferAccess = (int)(BufferAccessMask.MapWriteBit | BufferAccessMask.MapInvalidateRangeBit);
            int current = GL.GetInteger(BufferType == (int)BufferTarget.ArrayBuffer ? GetPName.ArrayBufferBinding : GetPName.ElementArrayBufferBinding);
            GL.BindBuffer((BufferTarget)BufferType, GLAttribute.buffer);

            IntPtr ptr = GL.MapBufferRange((BufferTarget)BufferType, (IntPtr)byteOffset, (IntPtr)byteLength, (BufferAccessMask)bufferAccess);
            if (ptr != IntPtr.Zero)
            {
                try
                {
                    // 创建托管内存的 Span
                    Span<uint> span = new Span<uint>((void*)ptr, length);
                    // 执行用户回调
                    fillAction(span);
                }
                finally
                {
                    GL.UnmapBuffer((BufferTarget)BufferType);
                }
            }
            GL.BindBuffer((BufferTarget)BufferType, current);
            GLAttribute.needsUpdate = true;
        }

        public void ExpandCapacity(int newCapacity)
        {
            int oldBuffer = GLAttribute.buffer;
            GLBufferAttribute newAttribute = GLAttribute;
            // Current size in bytes, e.g. elementSize 4, itemSize 3, count 1000 gives 12000; this
            // many bytes are copied, so newCapacity must not make the new buffer smaller.
            int oldSize = newAttribute.elementSize * newAttribute.itemSize * newAttribute.count;
            
            int size = ElementSize;
            int itemSize = newAttribute.itemSize;
            
            // 创建新缓冲区
            int newBufferSize = newCapacity * size * itemSize;
            int newBuffer = 0;
            if (SupportDSA)
            {
                GL.CreateBuffers(1, out uint bufferObject1);
                newBuffer = (int)bufferObject1;
                // Storage is allocated with no source data, so the bytes after the copied range
                // have no defined values on this path.
                GL.NamedBufferData(newBuffer, newBufferSize, IntPtr.Zero, (BufferUsageHint)BufferUsge);
                CopyBufferData(oldBuffer, newBuffer, 0, 0, oldSize);
            }
            else
            {
                newBuffer = GL.GenBuffer();
                int currentBuffer = GL.GetInteger(BufferType == (int)BufferTarget.ArrayBuffer ? GetPName.ArrayBufferBinding : GetPName.ElementArrayBufferBinding);
                GL.BindBuffer((BufferTarget)BufferType, newBuffer);
                // This path zero-fills the whole new buffer before the copy, so the tail past the
                // old data reads as zeros.
                GL.BufferData<byte>((BufferTarget)BufferType, newBufferSize, new byte[newBufferSize], (BufferUsageHint)BufferUsge);
                GL.BindBuffer((BufferTarget)BufferType, currentBuffer);
                
                CopyBufferData(oldBuffer, newBuffer, 0, 0, oldSize);
            }

            // A fresh attribute replaces the old one; code still holding the previous GLAttribute
            // reference keeps the old buffer id and count.
            GLBufferAttribute newAttr = new GLBufferAttribute(newBuffer , newAttribute.type, itemSize, size, newCapacity);
            GLAttribute = newAttr;
        }

        /// <summary>
        /// Copies bytes between two buffer objects on the GPU, with offsets and size given in
        /// bytes.
        /// </summary>
        public static void CopyBufferData(
            int readBuffer,
            int writeBuffer,
            nint readOffset,
            nint writeOffset,
            nint size)
        {
            // 绑定到复制缓冲区
            GL.BindBuffer(BufferTarget.CopyReadBuffer, readBuffer);
            // Uses the dedicated copy targets so the array and element-array bindings that the
            // other methods rely on are not touched.
            GL.BindBuffer(BufferTarget.CopyWriteBuffer, writeBuffer);
            // 执行复制
            GL.CopyBufferSubData(
                BufferTarget.CopyReadBuffer,
                BufferTarget.CopyWriteBuffer,
                (IntPtr)readOffset,
                (IntPtr)writeOffset,
                (IntPtr)size
            );

            // 解绑
            GL.BindBuffer(BufferTarget.CopyReadBuffer, 0);
            // Both copy targets are left bound to 0 afterwards, whatever was bound to them before.
            GL.BindBuffer(BufferTarget.CopyWriteBuffer, 0);
        }

        public void Dispose()
        {
            // Deletes only the buffer named by the current attribute.
            GL.DeleteBuffer(GLAttribute.buffer);
        }
    }        
}
