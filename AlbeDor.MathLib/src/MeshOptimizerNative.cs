/*
 * Binds the native meshoptimizer library to C# through P/Invoke declarations, array-taking wrapper
 * overloads and blittable structs that mirror the library's C structs. Each wrapper pins its
 * managed arrays with fixed, passes the pointers (and sometimes array lengths as counts) to the
 * matching extern, and returns the native result unchanged. The ushort overloads first widen
 * indices into a fresh uint array, since every extern takes 32-bit indices. Several calls run in
 * sequence: a remap table feeds RemapIndexBuffer and RemapVertexBuffer, and the *Bound functions
 * size buffers before encoding, stripifying or building meshlets. The encode version setters
 * change process-wide native state that later encodes read.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;

// ================================================================================
// AlbeDor.MathLib - MeshOptimizer C# 绑定
// ================================================================================
// 
// 这是 meshoptimizer 的 C# P/Invoke 绑定
// 
// 主要功能：
// - 顶点缓存优化 (vertex cache)
// - 顶点获取优化 (vertex fetch)
// - 绘制顺序优化 (overdraw)
// - 网格简化 (simplification)
// - 顶点顺序优化 (vertex ordering)
// 
// 重要概念：
// - Stream: 顶点属性流
// - Remap: 索引重映射表
// - Simplify: 网格简化（减少三角形数量）
// 
// 类比 JavaScript: 类似于 WebGL 中的 index 优化库
// 
// ================================================================================

namespace AlbeDor.MathLib
{
    /// <summary>
    /// MeshOptimizer 原生库 P/Invoke 绑定
    /// 
    /// P/Invoke = Platform Invocation Services
    /// 允许 C# 调用 C 代码（如 meshoptimizer.dll）
    /// 
    /// 类比 JavaScript: 类似于 WebAssembly 调用
    /// </summary>
    internal static class MeshOptimizerNative
    {
        // DLL 名称（根据平台不同可能需要调整）
        private const string DllName = "meshoptimizer";

        // ================================================================================
        // P/Invoke 函数声明
        // ================================================================================

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_generateVertexRemap(
            [Out] uint* destination,      // 目标数组
            [In] uint* indices,           // 输入索引
            nuint index_count,            // 索引数量
            [In] nint vertices,           // 顶点数据指针
            nuint vertex_count,           // 顶点数量
            nuint vertex_size);           // 顶点大小

        /// <summary>
        /// Multi-stream remap generation: two vertices are merged only when the bytes of every
        /// stream match. Each Stream carries its own data pointer, element size and stride, so
        /// positions and normals can live in separate buffers; stream_count tells the native side
        /// how many Stream entries follow the pointer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_generateVertexRemapMulti(
            [Out] uint* destination,      // 目标数组
            [In] uint* indices,           // 输入索引
            nuint index_count,            // 索引数量
            nuint vertex_count,           // 顶点数量
            [In] Stream* streams,         // 流数组
            nuint stream_count);          // 流数量

        /// <summary>
        /// Writes reordered vertices of vertex_size bytes into destination by following the remap
        /// table. Both buffers are raw addresses owned by the caller. destination must hold as many
        /// vertices as the remap targets, which is the unique count returned when the table was
        /// generated.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_remapVertexBuffer(
            [Out] nint destination,       // 目标缓冲区
            [In] nint vertices,           // 源顶点数据
            nuint vertex_count,           // 顶点数量
            nuint vertex_size,            // 顶点大小
            [In] uint* remap);            // 重映射表

        /// <summary>
        /// Rewrites each index through the table, destination[i] = remap[indices[i]]. For example,
        /// remap {0,0,1} turns indices {0,1,2} into {0,0,1}. Every index must be smaller than the
        /// remap table's length.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_remapIndexBuffer(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] uint* remap);            // 重映射表

        /// <summary>
        /// Builds an index buffer in which vertices matching in their first vertex_size bytes share
        /// one index, while vertex_stride is the byte distance between vertices. With size 12 and
        /// stride 32, only a leading float3 position of each 32-byte vertex is compared, so
        /// vertices that differ only in later attributes collapse together.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_generateShadowIndexBuffer(
            [Out] uint* destination,      // 目标缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] nint vertices,           // 顶点数据
            nuint vertex_count,           // 顶点数量
            nuint vertex_size,            // 顶点大小
            nuint vertex_stride);         // 顶点步长

        /// <summary>
        /// Shadow index generation where equality is judged across all supplied streams instead of
        /// a single interleaved buffer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_generateShadowIndexBufferMulti(
            [Out] uint* destination,      // 目标缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            nuint vertex_count,           // 顶点数量
            [In] Stream* streams,         // 流数组
            nuint stream_count);          // 流数量

        /// <summary>
        /// Fills destination with vertex_count entries so that each vertex maps to a vertex that
        /// has exactly the same position. The stride is in bytes, so tightly packed float3
        /// positions use 12.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_generatePositionRemap(
            [Out] uint* destination,      // 目标数组
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Emits six indices per input triangle (three corners plus one neighbouring vertex across
        /// each edge), so destination needs index_count * 2 entries; for example, 300 input indices
        /// produce 600.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_generateAdjacencyIndexBuffer(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Emits twelve indices per input triangle, so destination needs index_count * 4 entries;
        /// for example, 300 input indices produce 1200.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_generateTessellationIndexBuffer(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Writes new triangle indices to destination (index_count entries) and, in reorder, the
        /// source vertex used for each output vertex. reorder needs room for vertex_count +
        /// index_count / 3 entries in the worst case. The returned value is how many reorder
        /// entries were written.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_generateProvokingIndexBuffer(
            [Out] uint* destination,      // 目标索引缓冲区
            [Out] uint* reorder,          // 重排序数组
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            nuint vertex_count);          // 顶点数量

        /// <summary>
        /// Reorders triangles for post-transform cache reuse, writing index_count indices to
        /// destination. vertex_count must exceed every index value.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_optimizeVertexCache(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            nuint vertex_count);          // 顶点数量

        /// <summary>
        /// Cache-reordering variant that aims for orders which later stripify well. The output
        /// still holds index_count indices.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_optimizeVertexCacheStrip(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            nuint vertex_count);          // 顶点数量

        /// <summary>
        /// Cache-reordering variant that models a first-in-first-out cache of cache_size entries,
        /// so the result depends on the size chosen.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_optimizeVertexCacheFifo(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            nuint vertex_count,           // 顶点数量
            uint cache_size);             // 缓存大小

        /// <summary>
        /// Reorders triangles to cut overdraw and lets the cache miss ratio grow by at most
        /// threshold relative to the incoming order. For example, 1.05 allows about 5 percent more
        /// misses. The input order is therefore the baseline, so cache-optimized indices go in
        /// first.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_optimizeOverdraw(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            float threshold);             // 阈值

        /// <summary>
        /// Copies vertices into destination in the order the indices first reference them, and
        /// rewrites indices in place (hence In, Out). It returns the count of distinct vertices
        /// kept; unreferenced vertices are dropped, so the result never exceeds vertex_count.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_optimizeVertexFetch(
            [Out] nint destination,       // 目标顶点数据
            [In, Out] uint* indices,      // 源索引
            nuint index_count,            // 索引数量
            [In] nint vertices,           // 源顶点数据
            nuint vertex_count,           // 顶点数量
            nuint vertex_size);           // 顶点大小

        /// <summary>
        /// Computes only the fetch-order remap table and returns the unique vertex count. Neither
        /// buffer changes; the table is applied afterwards with the remap functions.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_optimizeVertexFetchRemap(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            nuint vertex_count);          // 顶点数量

        /// <summary>
        /// Compresses a triangle index list into buffer and returns the bytes written. It returns
        /// zero when buffer_size is too small, so capacity should come from
        /// meshopt_encodeIndexBufferBound.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_encodeIndexBuffer(
            [Out] byte* buffer,           // 编码缓冲区
            nuint buffer_size,            // 缓冲区大小
            [In] uint* indices,           // 索引数组
            nuint index_count);           // 索引数量

        /// <summary>
        /// Worst-case encoded size for index_count indices that reference vertex_count vertices. It
        /// is used to allocate the byte array before encoding.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint meshopt_encodeIndexBufferBound(
            nuint index_count,            // 索引数量
            nuint vertex_count);          // 顶点数量

        /// <summary>
        /// Sets the format version used by later index encodes. The setting is global native state,
        /// so it affects every subsequent encode in the process, not just the next call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_encodeIndexVersion(int version);

        /// <summary>
        /// Decodes into destination using index_size bytes per index (2 or 4), so destination needs
        /// index_count * index_size bytes. It returns 0 on success and a negative value when the
        /// data is malformed.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int meshopt_decodeIndexBuffer(
            [Out] nint destination,       // 目标索引缓冲区
            nuint index_count,            // 索引数量
            nuint index_size,             // 索引大小
            [In] byte* buffer,            // 编码缓冲区
            nuint buffer_size);           // 缓冲区大小

        /// <summary>
        /// Reads the format version from the encoded data header and returns -1 when the header is
        /// not recognized.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int meshopt_decodeIndexVersion(
            [In] byte* buffer,            // 编码缓冲区
            nuint buffer_size);           // 缓冲区大小

        /// <summary>
        /// Encodes an arbitrary index sequence rather than a triangle list. As with the triangle
        /// encoder, it returns zero when the buffer is too small.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_encodeIndexSequence(
            [Out] byte* buffer,           // 编码缓冲区
            nuint buffer_size,            // 缓冲区大小
            [In] uint* indices,           // 索引数组
            nuint index_count);           // 索引数量

        /// <summary>
        /// Worst-case size for an encoded index sequence, used to allocate the buffer passed to
        /// meshopt_encodeIndexSequence.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint meshopt_encodeIndexSequenceBound(
            nuint index_count,            // 索引数量
            nuint vertex_count);          // 顶点数量

        /// <summary>
        /// Decodes an index sequence; as with buffer decoding, a zero return means success and a
        /// negative return means failure.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int meshopt_decodeIndexSequence(
            [Out] nint destination,       // 目标索引数组
            nuint index_count,            // 索引数量
            nuint index_size,             // 索引大小
            [In] byte* buffer,            // 编码缓冲区
            nuint buffer_size);           // 缓冲区大小

        /// <summary>
        /// Compresses vertex_count vertices of vertex_size bytes into buffer and returns the bytes
        /// written, or zero if it does not fit. The vertex data is read from a raw caller-owned
        /// address.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_encodeVertexBuffer(
            [Out] byte* buffer,           // 编码缓冲区
            nuint buffer_size,            // 缓冲区大小
            [In] nint vertices,           // 顶点数据
            nuint vertex_count,           // 顶点数量
            nuint vertex_size);           // 顶点大小

        /// <summary>
        /// Worst-case encoded size for the vertex stream, used to allocate the destination byte
        /// array before encoding.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint meshopt_encodeVertexBufferBound(
            nuint vertex_count,           // 顶点数量
            nuint vertex_size);           // 顶点大小

        /// <summary>
        /// Vertex encoding with an explicit compression level and format version, so it does not
        /// depend only on the global version setter.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_encodeVertexBufferLevel(
            [Out] byte* buffer,           // 编码缓冲区
            nuint buffer_size,            // 缓冲区大小
            [In] nint vertices,           // 顶点数据
            nuint vertex_count,           // 顶点数量
            nuint vertex_size,            // 顶点大小
            int level,                    // 压缩级别
            int version);                 // 版本

        /// <summary>
        /// Global setter for the vertex encoding format version; like the index setter, it changes
        /// native state shared by all later calls.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_encodeVertexVersion(int version);

        /// <summary>
        /// Decodes vertex_count vertices of vertex_size bytes into destination, which must hold
        /// vertex_count * vertex_size bytes. It returns 0 on success and a negative value on
        /// malformed input.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int meshopt_decodeVertexBuffer(
            [Out] nint destination,       // 目标顶点数据
            nuint vertex_count,           // 顶点数量
            nuint vertex_size,            // 顶点大小
            [In] byte* buffer,            // 编码缓冲区
            nuint buffer_size);           // 缓冲区大小

        /// <summary>
        /// Returns the format version stored in an encoded vertex buffer header, or -1 when the
        /// header is not recognized.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int meshopt_decodeVertexVersion(
            [In] byte* buffer,            // 编码缓冲区
            nuint buffer_size);           // 缓冲区大小

        /// <summary>
        /// Decodes octahedral-filtered data in place over count elements spaced stride bytes apart,
        /// so the buffer must hold count * stride bytes. It runs on data already produced by vertex
        /// decoding.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_decodeFilterOct(
            [In, Out] nint buffer,        // 顶点数据缓冲区
            nuint count,                  // 顶点数量
            nuint stride);                // 顶点步长

        /// <summary>
        /// In-place decode of quaternion-filtered elements, with the same count and stride layout
        /// as the other decode filters.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_decodeFilterQuat(
            [In, Out] nint buffer,        // 顶点数据缓冲区
            nuint count,                  // 顶点数量
            nuint stride);                // 顶点步长

        /// <summary>
        /// In-place decode of exponent-filtered elements; the buffer is overwritten, so a caller
        /// needing the filtered form must copy it first.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_decodeFilterExp(
            [In, Out] nint buffer,        // 顶点数据缓冲区
            nuint count,                  // 顶点数量
            nuint stride);                // 顶点步长

        /// <summary>
        /// In-place decode of color-filtered elements with the same count * stride buffer
        /// requirement.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_decodeFilterColor(
            [In, Out] nint buffer,        // 顶点数据缓冲区
            nuint count,                  // 顶点数量
            nuint stride);                // 顶点步长

        /// <summary>
        /// Encodes count elements from data into destination with bits of precision per component.
        /// A float[] parameter is marshaled as a pointer to its first element for the duration of
        /// the call, so data must hold every component of all count elements.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_encodeFilterOct(
            [Out] nint destination,       // 目标缓冲区
            nuint count,                  // 顶点数量
            nuint stride,                 // 顶点步长
            int bits,                     // 压缩位数
            [In] float[] data);           // 源数据

        /// <summary>
        /// Quaternion filter encoder; it takes the same argument layout as the octahedral encoder.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_encodeFilterQuat(
            [Out] nint destination,       // 目标缓冲区
            nuint count,                  // 顶点数量
            nuint stride,                 // 顶点步长
            int bits,                     // 压缩位数
            [In] float[] data);           // 源数据

        /// <summary>
        /// Exponent filter encoder. mode is passed as the enum's underlying int, so EncodeExpMode
        /// values must match the native enumeration.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_encodeFilterExp(
            [Out] nint destination,       // 目标缓冲区
            nuint count,                  // 顶点数量
            nuint stride,                 // 顶点步长
            int bits,                     // 压缩位数
            [In] float[] data,            // 源数据
            EncodeExpMode mode);          // 编码模式

        /// <summary>
        /// Color filter encoder, taking the same argument layout as the other filter encoders.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_encodeFilterColor(
            [Out] nint destination,       // 目标缓冲区
            nuint count,                  // 顶点数量
            nuint stride,                 // 顶点步长
            int bits,                     // 压缩位数
            [In] float[] data);           // 源数据

        /// <summary>
        /// Writes simplified indices to destination and returns how many were written, so only that
        /// prefix is valid. destination needs index_count entries. target_error is relative to mesh
        /// extent unless ErrorAbsolute is set. result_error receives one float, or may be a null
        /// pointer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_simplify(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            nuint target_index_count,      // 目标索引数量
            float target_error,           // 目标误差
            uint options,                 // 选项
            [In, Out] float* result_error);// 结果误差

        /// <summary>
        /// Simplification that also weighs vertex attributes. attribute_weights supplies
        /// attribute_count floats, each vertex's attributes start vertex_attributes_stride bytes
        /// apart, and vertex_lock is either a null pointer or one byte per vertex.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_simplifyWithAttributes(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            [In] float* vertex_attributes,// 顶点属性
            nuint vertex_attributes_stride,// 顶点属性步长
            [In] float* attribute_weights,// 属性权重
            nuint attribute_count,        // 属性数量
            [In] byte* vertex_lock,       // 顶点锁
            nuint target_index_count,     // 目标索引数量
            float target_error,           // 目标误差
            uint options,                 // 选项
            [In, Out] float* result_error);// 结果误差

        /// <summary>
        /// Simplifies in place: indices, positions and attributes are all In, Out. The new index
        /// count is returned, and only that many leading indices remain meaningful afterwards.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_simplifyWithUpdate(
            [In, Out] uint* indices,      // 源索引
            nuint index_count,            // 索引数量
            [In, Out] float* vertex_positions,// 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            [In, Out] float* vertex_attributes,// 顶点属性
            nuint vertex_attributes_stride,// 顶点属性步长
            [In] float* attribute_weights,// 属性权重
            nuint attribute_count,        // 属性数量
            [In] byte* vertex_lock,       // 顶点锁
            nuint target_index_count,     // 目标索引数量
            float target_error,           // 目标误差
            uint options,                 // 选项
            [In, Out] float* result_error);// 结果误差

        /// <summary>
        /// Simplification that does not preserve topology, trading quality for reaching
        /// target_index_count; vertex_lock follows the same one-byte-per-vertex or null rule.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_simplifySloppy(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            [In] byte* vertex_lock,       // 顶点锁
            nuint target_index_count,     // 目标索引数量
            float target_error,           // 目标误差
            [In, Out] float* result_error);// 结果误差

        /// <summary>
        /// Removes small isolated parts whose removal stays within target_error and returns the
        /// remaining index count.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_simplifyPrune(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            float target_error);           // 目标误差

        /// <summary>
        /// Selects a subset of points, writing vertex indices to destination and returning how many
        /// were chosen. destination needs target_vertex_count entries. Colors are optional and
        /// weighted by color_weight.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_simplifyPoints(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            [In] float* vertex_colors,    // 顶点颜色
            nuint vertex_colors_stride,   // 顶点颜色步长
            float color_weight,           // 颜色权重
            nuint target_vertex_count);    // 目标顶点数量

        /// <summary>
        /// Returns a scale derived from the position extent, used to convert between relative
        /// errors and absolute units when ErrorAbsolute is used.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe float meshopt_simplifyScale(
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Converts a triangle list to strips separated by restart_index, returning the strip
        /// length. destination is sized with meshopt_stripifyBound.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_stripify(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            nuint vertex_count,           // 顶点数量
            uint restart_index);           // 重置索引

        /// <summary>
        /// Worst-case strip length for index_count list indices.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint meshopt_stripifyBound(
            nuint index_count);            // 索引数量

        /// <summary>
        /// Converts strips back to a triangle list, treating restart_index as a separator, and
        /// returns the list length. Its capacity comes from meshopt_unstripifyBound.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_unstripify(
            [Out] uint* destination,      // 目标索引缓冲区
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            uint restart_index);           // 重置索引

        /// <summary>
        /// Worst-case list length when unstripifying index_count strip indices.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint meshopt_unstripifyBound(
            nuint index_count);            // 索引数量

        /// <summary>
        /// Simulates a vertex cache of cache_size entries with warp and primitive group sizes. The
        /// statistics struct is returned by value rather than through a pointer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe VertexCacheStatistics meshopt_analyzeVertexCache(
            [In] uint* indices,           // 索引数组
            nuint index_count,            // 索引数量
            nuint vertex_count,           // 顶点数量
            uint cache_size,              // 缓存大小
            uint warp_size,               // 束大小
            uint primgroup_size);          // 图元组大小

        /// <summary>
        /// Measures bytes fetched when drawing in index order with vertex_size-byte vertices; the
        /// result comes back by value.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe VertexFetchStatistics meshopt_analyzeVertexFetch(
            [In] uint* indices,           // 索引数组
            nuint index_count,            // 索引数量
            nuint vertex_count,           // 顶点数量
            nuint vertex_size);           // 顶点大小

        /// <summary>
        /// Rasterizes the mesh to measure overdraw, reading positions at the given byte stride.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe OverdrawStatistics meshopt_analyzeOverdraw(
            [In] uint* indices,           // 索引数组
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Rasterizes the mesh to measure coverage along each axis, reading positions at the given
        /// byte stride.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe CoverageStatistics meshopt_analyzeCoverage(
            [In] uint* indices,           // 索引数组
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Splits the mesh into meshlets, writing descriptors, per-meshlet vertex lists and
        /// per-meshlet byte triangle corners, and returns the meshlet count. Array capacities come
        /// from meshopt_buildMeshletsBound multiplied by max_vertices and max_triangles * 3.
        /// cone_weight trades spatial compactness against cone culling.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_buildMeshlets(
            [Out] Meshlet* meshlets,      // 目标网格集合
            [Out] uint* meshlet_vertices,// 目标网格顶点
            [Out] byte* meshlet_triangles,// 目标网格三角
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            nuint max_vertices,           // 最大顶点数
            nuint max_triangles,          // 最大三角数
            float cone_weight);            // 圆锥权重

        /// <summary>
        /// Meshlet building that walks indices in order without positions, so nothing is reordered
        /// spatially.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_buildMeshletsScan(
            [Out] Meshlet* meshlets,      // 目标网格集合
            [Out] uint* meshlet_vertices,// 目标网格顶点
            [Out] byte* meshlet_triangles,// 目标网格三角
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            nuint vertex_count,           // 顶点数量
            nuint max_vertices,           // 最大顶点数
            nuint max_triangles);          // 最大三角数

        /// <summary>
        /// Upper bound on the meshlet count for the given limits, used to size the Meshlet array
        /// and its vertex and triangle arrays.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint meshopt_buildMeshletsBound(
            nuint index_count,            // 索引数量
            nuint max_vertices,           // 最大顶点数
            nuint max_triangles);          // 最大三角数

        /// <summary>
        /// Meshlet builder that accepts a minimum as well as a maximum triangle count. split_factor
        /// is passed straight through.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_buildMeshletsFlex(
            [Out] Meshlet* meshlets,      // 目标网格集合
            [Out] uint* meshlet_vertices,// 目标网格顶点
            [Out] byte* meshlet_triangles,// 目标网格三角
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            nuint max_vertices,           // 最大顶点数
            nuint min_triangles,          // 最小三角数
            nuint max_triangles,          // 最大三角数
            float cone_weight,            // 圆锥权重
            float split_factor);           // 分割因子

        /// <summary>
        /// Spatially driven meshlet builder with minimum and maximum triangle counts and a
        /// fill_weight parameter.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_buildMeshletsSpatial(
            [Out] Meshlet* meshlets,      // 目标网格集合
            [Out] uint* meshlet_vertices,// 目标网格顶点
            [Out] byte* meshlet_triangles,// 目标网格三角
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            nuint max_vertices,           // 最大顶点数
            nuint min_triangles,          // 最小三角数
            nuint max_triangles,          // 最大三角数
            float fill_weight);            // 填充权重

        /// <summary>
        /// Reorders one meshlet's vertex list and triangle bytes in place. Both pointers must
        /// address that meshlet's own slice.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_optimizeMeshlet(
            [In, Out] uint* meshlet_vertices,// 源网格顶点
            [In, Out] byte* meshlet_triangles,// 源网格三角
            nuint triangle_count,         // 三角数量
            nuint vertex_count);           // 顶点数量

        /// <summary>
        /// Computes bounding sphere and cone data for the triangles in an index list.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe Bounds meshopt_computeClusterBounds(
            [In] uint* indices,           // 索引数组
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Computes the same bounds for a meshlet, from local triangle bytes that index into its
        /// vertex list.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe Bounds meshopt_computeMeshletBounds(
            [In] uint* meshlet_vertices,  // 顶点索引数组
            [In] byte* meshlet_triangles, // 三角形数组
            nuint triangle_count,         // 三角形数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Builds a sphere enclosing points, or spheres when radii is non-null; each radius is read
        /// radii_stride bytes apart.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe Bounds meshopt_computeSphereBounds(
            [In] float* positions,        // 位置数组
            nuint count,                  // 数量
            nuint positions_stride,       // 位置步长
            [In] float* radii,            // 半径数组
            nuint radii_stride);          // 半径步长

        /// <summary>
        /// Groups clusters into partitions of about target_partition_size and returns the partition
        /// count. cluster_index_counts gives each cluster's share of cluster_indices, so its
        /// entries must sum to total_index_count.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe nuint meshopt_partitionClusters(
            [Out] uint* destination,      // 目标数组
            [In] uint* cluster_indices,   // 集群索引
            nuint total_index_count,      // 总索引数量
            [In] uint* cluster_index_counts,// 每个集群的索引数量
            nuint cluster_count,          // 集群数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            nuint target_partition_size);  // 目标分区大小

        /// <summary>
        /// Produces a remap table that orders vertices spatially; it feeds the same remap functions
        /// as the other remap tables.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_spatialSortRemap(
            [Out] uint* destination,      // 目标数组
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Reorders triangles spatially, writing index_count indices to destination.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_spatialSortTriangles(
            [Out] uint* destination,      // 目标数组
            [In] uint* indices,           // 源索引
            nuint index_count,            // 索引数量
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride);// 顶点位置步长

        /// <summary>
        /// Groups points spatially into clusters of cluster_size, writing vertex indices to
        /// destination.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void meshopt_spatialClusterPoints(
            [Out] uint* destination,      // 目标数组
            [In] float* vertex_positions, // 顶点位置
            nuint vertex_count,           // 顶点数量
            nuint vertex_positions_stride,// 顶点位置步长
            nuint cluster_size);           // 集群大小

        /// <summary>
        /// Converts a float to the bits of an IEEE half-precision value; for example, 1.0f becomes
        /// 0x3C00.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ushort meshopt_quantizeHalf(float v);

        /// <summary>
        /// Rounds v so that only N mantissa bits remain, returning it still as a float.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern float meshopt_quantizeFloat(float v, int N);

        /// <summary>
        /// Inverse of the half quantizer: 0x3C00 becomes 1.0f.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern float meshopt_dequantizeHalf(ushort h);

        /// <summary>
        /// Installs allocation and deallocation functions as raw function pointers. Later native
        /// calls allocate through them, so whatever they point to must stay callable for as long as
        /// the library may allocate.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void meshopt_setAllocator(nint allocate, nint deallocate);

        // ================================================================================
        // 委托包装方法
        // ================================================================================

        public static unsafe nuint GenerateVertexRemap(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            nint vertices,
            nuint vertex_count,
            nuint vertex_size)
        {
            // fixed pins both arrays so the garbage collector cannot move them while native code
            // reads them. A null or empty array yields a null pointer.
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            {
                // Returns the unique vertex count. destination is filled as a vertex_count-entry
                // table that the remap functions then consume.
                return meshopt_generateVertexRemap(dest, idxs, index_count, vertices, vertex_count, vertex_size);
            }
        }

        public static unsafe nuint GenerateVertexRemapMulti(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            nuint vertex_count,
            Stream[] streams)
        {
            // Only the Stream array itself is pinned. Each Stream.Data must already point at
            // memory that will not move during the call.
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (Stream* strms = streams)
            {
                // The stream count is taken from streams.Length, so every element of the array is
                // treated as a live stream.
                return meshopt_generateVertexRemapMulti(dest, idxs, index_count, vertex_count, strms, (nuint)streams.Length);
            }
        }

        public static unsafe void RemapVertexBuffer(
            nint destination,
            nint vertices,
            nuint vertex_count,
            nuint vertex_size,
            uint[] remap)
        {
            // Only the remap table is managed here; destination and vertices are raw addresses the
            // caller allocates and keeps valid.
            fixed (uint* rm = remap)
            {
                meshopt_remapVertexBuffer(destination, vertices, vertex_count, vertex_size, rm);
            }
        }

        public static unsafe void RemapIndexBuffer(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            uint[] remap)
        {
            // All three arrays stay pinned until the block ends, which covers the synchronous
            // native call.
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (uint* rm = remap)
            {
                // Reads index_count entries of indices and writes the same count to destination.
                meshopt_remapIndexBuffer(dest, idxs, index_count, rm);
            }
        }

        public static unsafe void GenerateShadowIndexBuffer(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            nint vertices,
            nuint vertex_count,
            nuint vertex_size,
            nuint vertex_stride)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            {
                // vertex_size and vertex_stride are forwarded unchanged, so comparing only part of
                // each vertex is chosen entirely by the caller.
                meshopt_generateShadowIndexBuffer(dest, idxs, index_count, vertices, vertex_count, vertex_size, vertex_stride);
            }
        }

        public static unsafe void GenerateShadowIndexBufferMulti(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            nuint vertex_count,
            Stream[] streams)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (Stream* strms = streams)
            {
                // Like the multi-stream remap, the stream count is streams.Length.
                meshopt_generateShadowIndexBufferMulti(dest, idxs, index_count, vertex_count, strms, (nuint)streams.Length);
            }
        }

        public static unsafe void GeneratePositionRemap(
            uint[] destination,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride)
        {
            fixed (uint* dest = destination)
            fixed (float* pos = vertex_positions)
            {
                // Positions are read every vertex_positions_stride bytes, so a float[] of packed
                // xyz uses stride 12.
                meshopt_generatePositionRemap(dest, pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe void GenerateAdjacencyIndexBuffer(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // destination must already hold index_count * 2 entries, because the native side
                // writes six indices per triangle.
                meshopt_generateAdjacencyIndexBuffer(dest, idxs, index_count, pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe void GenerateTessellationIndexBuffer(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // destination must already hold index_count * 4 entries.
                meshopt_generateTessellationIndexBuffer(dest, idxs, index_count, pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe nuint GenerateProvokingIndexBuffer(
            uint[] destination,
            uint[] reorder,
            uint[] indices,
            nuint vertex_count)
        {
            fixed (uint* dest = destination)
            fixed (uint* reord = reorder)
            fixed (uint* idxs = indices)
            {
                // The index count comes from indices.Length rather than a parameter, so the entire
                // array is treated as the triangle list; for example, 90 entries are 30 triangles.
                return meshopt_generateProvokingIndexBuffer(dest, reord, idxs, (nuint)indices.Length, vertex_count);
            }
        }

        public static unsafe void OptimizeVertexCache(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            nuint vertex_count)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            {
                // destination receives index_count reordered indices.
                meshopt_optimizeVertexCache(dest, idxs, index_count, vertex_count);
            }
        }

        public static unsafe void OptimizeVertexCacheStrip(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            nuint vertex_count)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            {
                meshopt_optimizeVertexCacheStrip(dest, idxs, index_count, vertex_count);
            }
        }

        public static unsafe void OptimizeVertexCacheFifo(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            nuint vertex_count,
            uint cache_size)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            {
                // cache_size is passed through unchanged to the FIFO model.
                meshopt_optimizeVertexCacheFifo(dest, idxs, index_count, vertex_count, cache_size);
            }
        }

        public static unsafe void OptimizeOverdraw(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride,
            float threshold)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // threshold reaches the native side unchanged; 1.0 allows no increase in cache
                // misses.
                meshopt_optimizeOverdraw(dest, idxs, index_count, pos, vertex_count, vertex_positions_stride, threshold);
            }
        }

        public static unsafe nuint OptimizeVertexFetch(
            nint destination,
            uint[] indices,
            nuint index_count,
            nint vertices,
            nuint vertex_count,
            nuint vertex_size)
        {
            // Only indices is pinned. Because the extern writes indices back in place, the
            // caller's array is rewritten as well as destination.
            fixed (uint* idxs = indices)
            {
                // The return value is the vertex count now stored at destination.
                return meshopt_optimizeVertexFetch(destination, idxs, index_count, vertices, vertex_count, vertex_size);
            }
        }

        public static unsafe nuint OptimizeVertexFetchRemap(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            nuint vertex_count)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            {
                return meshopt_optimizeVertexFetchRemap(dest, idxs, index_count, vertex_count);
            }
        }

        public static unsafe nuint EncodeIndexBuffer(byte[] buffer, uint[] indices)
        {
            fixed (byte* buf = buffer)
            fixed (uint* idxs = indices)
            {
                // Capacity is buffer.Length and the count is indices.Length, so the whole index
                // array is encoded. A zero result means the buffer was too small; otherwise only
                // the first result bytes are encoded data.
                return meshopt_encodeIndexBuffer(buf, (nuint)buffer.Length, idxs, (nuint)indices.Length);
            }
        }

        public static nuint EncodeIndexBufferBound(nuint index_count, nuint vertex_count)
        {
            // Used to allocate the byte array given to EncodeIndexBuffer.
            return meshopt_encodeIndexBufferBound(index_count, vertex_count);
        }

        public static unsafe int DecodeIndexBuffer(nint destination, nuint index_count, nuint index_size, byte[] buffer)
        {
            fixed (byte* buf = buffer)
            {
                // buffer.Length is reported as the encoded size, so the array should contain just
                // the bytes the encoder produced. destination receives index_count * index_size
                // bytes.
                return meshopt_decodeIndexBuffer(destination, index_count, index_size, buf, (nuint)buffer.Length);
            }
        }

        public static unsafe int DecodeIndexVersion(byte[] buffer)
        {
            fixed (byte* buf = buffer)
            {
                // The version is read from the header of the whole array.
                return meshopt_decodeIndexVersion(buf, (nuint)buffer.Length);
            }
        }

        public static unsafe nuint EncodeIndexSequence(byte[] buffer, uint[] indices)
        {
            fixed (byte* buf = buffer)
            fixed (uint* idxs = indices)
            {
                // Capacity and count again come from the array lengths, so the entire uint array
                // becomes the sequence.
                return meshopt_encodeIndexSequence(buf, (nuint)buffer.Length, idxs, (nuint)indices.Length);
            }
        }

        public static unsafe int DecodeIndexSequence(nint destination, nuint index_count, byte[] buffer)
        {
            fixed (byte* buf = buffer)
            {
                // index_size is fixed at 4, so destination needs index_count * 4 bytes; for
                // example, 90 indices need 360 bytes.
                return meshopt_decodeIndexSequence(destination, index_count, 4, buf, (nuint)buffer.Length);
            }
        }

        public static unsafe nuint EncodeVertexBuffer(byte[] buffer, nint vertices, nuint vertex_count, nuint vertex_size)
        {
            fixed (byte* buf = buffer)
            {
                // Capacity is buffer.Length; a zero return means the bound was not met.
                return meshopt_encodeVertexBuffer(buf, (nuint)buffer.Length, vertices, vertex_count, vertex_size);
            }
        }

        public static nuint EncodeVertexBufferBound(nuint vertex_count, nuint vertex_size)
        {
            // Sizes the buffer for EncodeVertexBuffer or EncodeVertexBufferLevel.
            return meshopt_encodeVertexBufferBound(vertex_count, vertex_size);
        }

        public static unsafe nuint EncodeVertexBufferLevel(byte[] buffer, nint vertices, nuint vertex_count, nuint vertex_size, int level, int version = -1)
        {
            fixed (byte* buf = buffer)
            {
                // version defaults to -1 in this wrapper and is forwarded as is; level is also
                // passed unchanged.
                return meshopt_encodeVertexBufferLevel(buf, (nuint)buffer.Length, vertices, vertex_count, vertex_size, level, version);
            }
        }

        public static unsafe int DecodeVertexBuffer(nint destination, nuint vertex_count, nuint vertex_size, byte[] buffer)
        {
            fixed (byte* buf = buffer)
            {
                // destination must hold vertex_count * vertex_size bytes; a negative return means
                // decoding failed.
                return meshopt_decodeVertexBuffer(destination, vertex_count, vertex_size, buf, (nuint)buffer.Length);
            }
        }

        public static unsafe int DecodeVertexVersion(byte[] buffer)
        {
            fixed (byte* buf = buffer)
            {
                // Reads the vertex format version from the start of the array.
                return meshopt_decodeVertexVersion(buf, (nuint)buffer.Length);
            }
        }

        public static unsafe nuint Simplify(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride,
            nuint target_index_count,
            float target_error,
            SimplifyOptions options = default,
            float[] result_error = null)
        {
            // result_error may be null; fixed then yields a null pointer, and no error value is
            // reported back.
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            fixed (float* res = result_error)
            {
                // The flags enum is cast to uint; for example, LockBorder | ErrorAbsolute becomes
                // 1 | 4 = 5.
                return meshopt_simplify(dest, idxs, index_count, pos, vertex_count, vertex_positions_stride, target_index_count, target_error, (uint)options, res);
            }
        }

        public static unsafe nuint SimplifyWithAttributes(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride,
            float[] vertex_attributes,
            nuint vertex_attributes_stride,
            float[] attribute_weights,
            nuint attribute_count,
            byte[] vertex_lock,
            nuint target_index_count,
            float target_error,
            SimplifyOptions options = default,
            float[] result_error = null)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            fixed (float* attrs = vertex_attributes)
            fixed (float* weights = attribute_weights)
            fixed (byte* locks = vertex_lock)
            fixed (float* res = result_error)
            {
                // vertex_lock null becomes a null pointer, so no vertex is locked by the byte
                // array. The option flags are cast to uint as in Simplify.
                return meshopt_simplifyWithAttributes(dest, idxs, index_count, pos, vertex_count, vertex_positions_stride, attrs, vertex_attributes_stride, weights, attribute_count, locks, target_index_count, target_error, (uint)options, res);
            }
        }

        public static unsafe nuint SimplifyWithUpdate(
            uint[] indices,
            nuint index_count,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride,
            float[] vertex_attributes,
            nuint vertex_attributes_stride,
            float[] attribute_weights,
            nuint attribute_count,
            byte[] vertex_lock,
            nuint target_index_count,
            float target_error,
            SimplifyOptions options = default,
            float[] result_error = null)
        {
            // There is no destination array; every pinned buffer may be modified by the native
            // call.
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            fixed (float* attrs = vertex_attributes)
            fixed (float* weights = attribute_weights)
            fixed (byte* locks = vertex_lock)
            fixed (float* res = result_error)
            {
                // The returned count marks how many leading entries of indices remain meaningful
                // after the in-place update.
                return meshopt_simplifyWithUpdate(idxs, index_count, pos, vertex_count, vertex_positions_stride, attrs, vertex_attributes_stride, weights, attribute_count, locks, target_index_count, target_error, (uint)options, res);
            }
        }

        public static unsafe nuint SimplifySloppy(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride,
            byte[] vertex_lock,
            nuint target_index_count,
            float target_error,
            float[] result_error = null)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            fixed (byte* locks = vertex_lock)
            fixed (float* res = result_error)
            {
                // result_error, if non-null, receives the achieved error in its first element.
                return meshopt_simplifySloppy(dest, idxs, index_count, pos, vertex_count, vertex_positions_stride, locks, target_index_count, target_error, res);
            }
        }

        public static unsafe nuint SimplifyPrune(
            uint[] destination,
            uint[] indices,
            nuint index_count,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride,
            float target_error)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // The return value is the count of indices kept in destination.
                return meshopt_simplifyPrune(dest, idxs, index_count, pos, vertex_count, vertex_positions_stride, target_error);
            }
        }

        public static unsafe nuint SimplifyPoints(
            uint[] destination,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride,
            float[] vertex_colors,
            float color_weight,
            nuint target_vertex_count)
        {
            fixed (uint* dest = destination)
            fixed (float* pos = vertex_positions)
            fixed (float* colors = vertex_colors)
            {
                // When colors are given, their stride is hard-coded to 12 bytes, three floats per
                // vertex; a null array sends stride 0 with a null pointer. For example, 100
                // vertices need 300 color floats.
                return meshopt_simplifyPoints(dest, pos, vertex_count, vertex_positions_stride, colors, (nuint)(vertex_colors != null ? 12 : 0), color_weight, target_vertex_count);
            }
        }

        public static unsafe float SimplifyScale(float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (float* pos = vertex_positions)
            {
                // The returned scale is the factor for turning relative errors into absolute ones.
                return meshopt_simplifyScale(pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe nuint Stripify(uint[] destination, uint[] indices, nuint index_count, nuint vertex_count, uint restart_index)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            {
                // Only the first returned count of destination entries form the strip.
                return meshopt_stripify(dest, idxs, index_count, vertex_count, restart_index);
            }
        }

        public static nuint StripifyBound(nuint index_count)
        {
            // Gives the capacity destination needs before calling Stripify.
            return meshopt_stripifyBound(index_count);
        }

        public static unsafe nuint Unstripify(uint[] destination, uint[] indices, nuint index_count, uint restart_index)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            {
                // Only the first returned count of destination entries form the triangle list.
                return meshopt_unstripify(dest, idxs, index_count, restart_index);
            }
        }

        public static nuint UnstripifyBound(nuint index_count)
        {
            // Gives the capacity destination needs before calling Unstripify.
            return meshopt_unstripifyBound(index_count);
        }

        public static unsafe VertexCacheStatistics AnalyzeVertexCache(uint[] indices, nuint index_count, nuint vertex_count, uint cache_size, uint warp_size, uint primgroup_size)
        {
            fixed (uint* idxs = indices)
            {
                // cache_size, warp_size and primgroup_size are forwarded unchanged to the cache
                // simulation.
                return meshopt_analyzeVertexCache(idxs, index_count, vertex_count, cache_size, warp_size, primgroup_size);
            }
        }

        public static unsafe VertexFetchStatistics AnalyzeVertexFetch(uint[] indices, nuint index_count, nuint vertex_count, nuint vertex_size)
        {
            fixed (uint* idxs = indices)
            {
                // vertex_size is in bytes and affects the bytes_fetched total.
                return meshopt_analyzeVertexFetch(idxs, index_count, vertex_count, vertex_size);
            }
        }

        public static unsafe OverdrawStatistics AnalyzeOverdraw(uint[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // Positions are pinned together with indices for the rasterization pass.
                return meshopt_analyzeOverdraw(idxs, index_count, pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe CoverageStatistics AnalyzeCoverage(uint[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // The coverage result is returned by value, as with the overdraw analysis.
                return meshopt_analyzeCoverage(idxs, index_count, pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe nuint BuildMeshlets(
            Meshlet[] meshlets,
            uint[] meshlet_vertices,
            byte[] meshlet_triangles,
            uint[] indices,
            nuint index_count,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride,
            nuint max_vertices,
            nuint max_triangles,
            float cone_weight)
        {
            // Five arrays are pinned at once. The three output arrays must be sized from
            // BuildMeshletsBound beforehand, because the native side writes without checking their
            // lengths.
            fixed (Meshlet* mlets = meshlets)
            fixed (uint* mvs = meshlet_vertices)
            fixed (byte* mts = meshlet_triangles)
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // Returns how many Meshlet entries were filled; later entries of meshlets are
                // untouched.
                return meshopt_buildMeshlets(mlets, mvs, mts, idxs, index_count, pos, vertex_count, vertex_positions_stride, max_vertices, max_triangles, cone_weight);
            }
        }

        public static unsafe nuint BuildMeshletsScan(
            Meshlet[] meshlets,
            uint[] meshlet_vertices,
            byte[] meshlet_triangles,
            uint[] indices,
            nuint index_count,
            nuint vertex_count,
            nuint max_vertices,
            nuint max_triangles)
        {
            fixed (Meshlet* mlets = meshlets)
            fixed (uint* mvs = meshlet_vertices)
            fixed (byte* mts = meshlet_triangles)
            fixed (uint* idxs = indices)
            {
                // Like BuildMeshlets, but without positions, so meshlets follow index order.
                return meshopt_buildMeshletsScan(mlets, mvs, mts, idxs, index_count, vertex_count, max_vertices, max_triangles);
            }
        }

        public static nuint BuildMeshletsBound(nuint index_count, nuint max_vertices, nuint max_triangles)
        {
            // Multiplying the result by max_vertices and by max_triangles * 3 gives the vertex and
            // triangle array sizes.
            return meshopt_buildMeshletsBound(index_count, max_vertices, max_triangles);
        }

        public static unsafe void OptimizeMeshlet(uint[] meshlet_vertices, byte[] meshlet_triangles, nuint triangle_count, nuint vertex_count)
        {
            fixed (uint* mvs = meshlet_vertices)
            fixed (byte* mts = meshlet_triangles)
            {
                // Pointers start at element 0, so the arrays passed in must begin with this
                // meshlet's own data, not the shared buffers for all meshlets.
                meshopt_optimizeMeshlet(mvs, mts, triangle_count, vertex_count);
            }
        }

        public static unsafe Bounds ComputeClusterBounds(uint[] indices, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // The index count is indices.Length, so the whole array is one cluster.
                return meshopt_computeClusterBounds(idxs, (nuint)indices.Length, pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe Bounds ComputeMeshletBounds(uint[] meshlet_vertices, byte[] meshlet_triangles, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (uint* mvs = meshlet_vertices)
            fixed (byte* mts = meshlet_triangles)
            fixed (float* pos = vertex_positions)
            {
                // Triangle count is meshlet_triangles.Length / 3 with integer division; for
                // example, 12 bytes give 4 triangles and 13 bytes still give 4.
                return meshopt_computeMeshletBounds(mvs, mts, (nuint)(meshlet_triangles.Length / 3), pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe Bounds ComputeSphereBounds(float[] positions, nuint count, nuint positions_stride, float[] radii = null, nuint radii_stride = 0)
        {
            fixed (float* pos = positions)
            fixed (float* rad = radii)
            {
                // With radii null and radii_stride 0, a null radius pointer is passed and the
                // positions are treated as points.
                return meshopt_computeSphereBounds(pos, count, positions_stride, rad, radii_stride);
            }
        }

        public static unsafe nuint PartitionClusters(
            uint[] destination,
            uint[] cluster_indices,
            uint[] cluster_index_counts,
            float[] vertex_positions,
            nuint vertex_count,
            nuint vertex_positions_stride,
            nuint target_partition_size)
        {
            fixed (uint* dest = destination)
            fixed (uint* cidxs = cluster_indices)
            fixed (uint* ccs = cluster_index_counts)
            fixed (float* pos = vertex_positions)
            {
                // Both counts come from array lengths. For example, clusters of 36 and 24 indices
                // need cluster_index_counts {36, 24} and cluster_indices of length 60.
                return meshopt_partitionClusters(dest, cidxs, (nuint)cluster_indices.Length, ccs, (nuint)cluster_index_counts.Length, pos, vertex_count, vertex_positions_stride, target_partition_size);
            }
        }

        public static unsafe void SpatialSortRemap(uint[] destination, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (uint* dest = destination)
            fixed (float* pos = vertex_positions)
            {
                // destination must have vertex_count entries to serve as a remap table.
                meshopt_spatialSortRemap(dest, pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe void SpatialSortTriangles(uint[] destination, uint[] indices, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (uint* dest = destination)
            fixed (uint* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // The index count is indices.Length, so the whole array is sorted.
                meshopt_spatialSortTriangles(dest, idxs, (nuint)indices.Length, pos, vertex_count, vertex_positions_stride);
            }
        }

        public static unsafe void SpatialClusterPoints(uint[] destination, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride, nuint cluster_size)
        {
            fixed (uint* dest = destination)
            fixed (float* pos = vertex_positions)
            {
                // cluster_size is forwarded unchanged; destination has room for vertex_count
                // indices.
                meshopt_spatialClusterPoints(dest, pos, vertex_count, vertex_positions_stride, cluster_size);
            }
        }

        public static unsafe nuint GenerateVertexRemap(uint[] destination, ushort[] indices, nuint index_count, nint vertices, nuint vertex_count, nuint vertex_size)
        {
            // This overload accepts 16-bit indices but passes the widened copy, not the pinned
            // ushort pointer.
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                // The copy zero-extends each index; for example, 65535 stays 65535. It always
                // covers the whole array, while the native call reads only index_count entries, so
                // index_count must not exceed indices.Length.
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                // indices32 is a fresh managed array, so it needs its own pin before its address
                // can be passed.
                fixed (uint* mw = indices32)
                {
                    // The remap table and unique vertex count match what the uint overload would
                    // give for the same values.
                    return meshopt_generateVertexRemap(dest, mw, index_count, vertices, vertex_count, vertex_size);
                }
            }
        }

        public static unsafe void RemapIndexBuffer(uint[] destination, ushort[] indices, nuint index_count, uint[] remap)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            fixed (uint* rm = remap)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // Output indices are always 32-bit, even though the input was 16-bit.
                    meshopt_remapIndexBuffer(dest, mw, index_count, rm);
                }
            }
        }

        public static unsafe void GenerateShadowIndexBuffer(uint[] destination, ushort[] indices, nuint index_count, nint vertices, nuint vertex_count, nuint vertex_size, nuint vertex_stride)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // Shadow indices come back as uint, even when the source used ushort.
                    meshopt_generateShadowIndexBuffer(dest, mw, index_count, vertices, vertex_count, vertex_size, vertex_stride);
                }
            }
        }

        public static unsafe void GenerateAdjacencyIndexBuffer(uint[] destination, ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // destination still needs index_count * 2 uint entries.
                    meshopt_generateAdjacencyIndexBuffer(dest, mw, index_count, pos, vertex_count, vertex_positions_stride);
                }
            }
        }

        public static unsafe void GenerateTessellationIndexBuffer(uint[] destination, ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // destination still needs index_count * 4 uint entries.
                    meshopt_generateTessellationIndexBuffer(dest, mw, index_count, pos, vertex_count, vertex_positions_stride);
                }
            }
        }

        public static unsafe void OptimizeVertexCache(uint[] destination, ushort[] indices, nuint index_count, nuint vertex_count)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // The reordered indices are written as uint; converting them back to ushort is
                    // left to the caller.
                    meshopt_optimizeVertexCache(dest, mw, index_count, vertex_count);
                }
            }
        }

        public static unsafe void OptimizeVertexCacheStrip(uint[] destination, ushort[] indices, nuint index_count, nuint vertex_count)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    meshopt_optimizeVertexCacheStrip(dest, mw, index_count, vertex_count);
                }
            }
        }

        public static unsafe void OptimizeVertexCacheFifo(uint[] destination, ushort[] indices, nuint index_count, nuint vertex_count, uint cache_size)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // cache_size is forwarded as in the uint overload.
                    meshopt_optimizeVertexCacheFifo(dest, mw, index_count, vertex_count, cache_size);
                }
            }
        }

        public static unsafe void OptimizeOverdraw(uint[] destination, ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride, float threshold)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // threshold behaves exactly as in the uint overload.
                    meshopt_optimizeOverdraw(dest, mw, index_count, pos, vertex_count, vertex_positions_stride, threshold);
                }
            }
        }

        public static unsafe nuint OptimizeVertexFetchRemap(uint[] destination, ushort[] indices, nuint index_count, nuint vertex_count)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // Returns the unique vertex count for the fetch-order remap table.
                    return meshopt_optimizeVertexFetchRemap(dest, mw, index_count, vertex_count);
                }
            }
        }

        public static unsafe nuint Simplify(uint[] destination, ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride, nuint target_index_count, float target_error, SimplifyOptions options = default, float[] result_error = null)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            fixed (float* res = result_error)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // The option flags and result_error handling match the uint overload.
                    return meshopt_simplify(dest, mw, index_count, pos, vertex_count, vertex_positions_stride, target_index_count, target_error, (uint)options, res);
                }
            }
        }

        public static unsafe nuint SimplifySloppy(uint[] destination, ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride, byte[] vertex_lock, nuint target_index_count, float target_error, float[] result_error = null)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            fixed (byte* locks = vertex_lock)
            fixed (float* res = result_error)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // vertex_lock may be null here too, giving a null lock pointer.
                    return meshopt_simplifySloppy(dest, mw, index_count, pos, vertex_count, vertex_positions_stride, locks, target_index_count, target_error, res);
                }
            }
        }

        public static unsafe nuint SimplifyPrune(uint[] destination, ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride, float target_error)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // The return value is the count of remaining indices.
                    return meshopt_simplifyPrune(dest, mw, index_count, pos, vertex_count, vertex_positions_stride, target_error);
                }
            }
        }

        public static unsafe nuint Stripify(uint[] destination, ushort[] indices, nuint index_count, nuint vertex_count, uint restart_index)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // restart_index is a uint, so a 16-bit restart value must be given in its
                    // 32-bit form.
                    return meshopt_stripify(dest, mw, index_count, vertex_count, restart_index);
                }
            }
        }

        public static unsafe nuint Unstripify(uint[] destination, ushort[] indices, nuint index_count, uint restart_index)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // Returns the triangle list length written to destination.
                    return meshopt_unstripify(dest, mw, index_count, restart_index);
                }
            }
        }

        public static unsafe VertexCacheStatistics AnalyzeVertexCache(ushort[] indices, nuint index_count, nuint vertex_count, uint cache_size, uint warp_size, uint primgroup_size)
        {
            fixed (ushort* idxs = indices)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // The statistics use the widened copy and are returned by value.
                    return meshopt_analyzeVertexCache(mw, index_count, vertex_count, cache_size, warp_size, primgroup_size);
                }
            }
        }

        public static unsafe OverdrawStatistics AnalyzeOverdraw(ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // The overdraw measurement reads positions at the given byte stride.
                    return meshopt_analyzeOverdraw(mw, index_count, pos, vertex_count, vertex_positions_stride);
                }
            }
        }

        public static unsafe CoverageStatistics AnalyzeCoverage(ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // The coverage measurement reads positions at the given byte stride.
                    return meshopt_analyzeCoverage(mw, index_count, pos, vertex_count, vertex_positions_stride);
                }
            }
        }

        public static unsafe Bounds ComputeClusterBounds(ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // Unlike the uint overload, this one uses the index_count parameter rather
                    // than the array length.
                    return meshopt_computeClusterBounds(mw, index_count, pos, vertex_count, vertex_positions_stride);
                }
            }
        }

        public static unsafe void SpatialSortTriangles(uint[] destination, ushort[] indices, nuint index_count, float[] vertex_positions, nuint vertex_count, nuint vertex_positions_stride)
        {
            fixed (uint* dest = destination)
            fixed (ushort* idxs = indices)
            fixed (float* pos = vertex_positions)
            {
                // 将 ushort 转换为 uint
                uint[] indices32 = new uint[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices32[i] = indices[i];
                }
                
                fixed (uint* mw = indices32)
                {
                    // Unlike the uint overload, this one uses the index_count parameter rather
                    // than the array length.
                    meshopt_spatialSortTriangles(dest, mw, index_count, pos, vertex_count, vertex_positions_stride);
                }
            }
        }

        // ================================================================================
        // 结构体定义
        // ================================================================================

        /// <summary>
        /// 编码指数模式
        /// </summary>
        public enum EncodeExpMode
        {
            /// <summary>
            /// These values are passed as the int mode argument, so the numbering 0 to 3 must stay
            /// in step with the native enumeration.
            /// </summary>
            Separate = 0,      // 分离编码
            SharedVector = 1,  // 共享向量
            SharedComponent = 2,// 共享分量
            Clamped = 3        // 裁剪
        }

        /// <summary>
        /// 边界框结构
        /// </summary>
        public struct Bounds
        {
            /// <summary>
            /// ByValArray with SizeConst 3 lays the three floats inline in the struct, rather than
            /// as a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public float[] center;      // 中心点
            /// <summary>
            /// Radius of the bounding sphere around center.
            /// </summary>
            public float radius;        // 半径
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public float[] cone_apex;    // 圆锥顶点
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public float[] cone_axis;    // 圆锥轴
            /// <summary>
            /// Float cone cutoff that accompanies the float axis.
            /// </summary>
            public float cone_cutoff;    // 圆锥截止
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public sbyte[] cone_axis_s8; // 圆锥轴（有符号）
            /// <summary>
            /// Signed byte cutoff that accompanies the signed byte axis.
            /// </summary>
            public sbyte cone_cutoff_s8;// 圆锥截止（有符号）
        }

        /// <summary>
        /// 覆盖统计
        /// </summary>
        public struct CoverageStatistics
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public float[] coverage;    // 覆盖率 [0]=X, [1]=Y, [2]=Z
            /// <summary>
            /// Scale value reported alongside the per-axis coverage.
            /// </summary>
            public float extent;        // 范围
        }

        /// <summary>
        /// 过度绘制统计
        /// </summary>
        public struct OverdrawStatistics
        {
            /// <summary>
            /// Count of pixels that are covered at least once.
            /// </summary>
            public uint pixels_covered; // 覆盖的像素数
            /// <summary>
            /// Count of pixels shaded, including every overlapping triangle's contribution.
            /// </summary>
            public uint pixels_shaded;   // 着色的像素数
            /// <summary>
            /// Ratio of shaded to covered pixels; for example, 150 shaded over 100 covered gives
            /// 1.5.
            /// </summary>
            public float overdraw;       // 过度绘制率
        }

        /// <summary>
        /// 简化选项
        /// </summary>
        [Flags]
        public enum SimplifyOptions
        {
            /// <summary>
            /// Each flag is its own bit, so flags combine with |; the wrappers then cast the result
            /// to uint.
            /// </summary>
            LockBorder = 1 << 0,      // 锁定边界
            Sparse = 1 << 1,          // 稀疏
            /// <summary>
            /// Makes target_error an absolute distance rather than a relative one; SimplifyScale
            /// gives the conversion factor.
            /// </summary>
            ErrorAbsolute = 1 << 2,   // 绝对误差
            /// <summary>
            /// Bit 3, value 8; allows small isolated parts to be removed during simplification.
            /// </summary>
            Prune = 1 << 3,            // 剪枝
            Regularize = 1 << 4,      // 规整化
            /// <summary>
            /// Bit 5, value 32; combining it with LockBorder gives 33.
            /// </summary>
            Permissive = 1 << 5,      // 宽容模式
        }

        /// <summary>
        /// 简化顶点标志
        /// </summary>
        [Flags]
        public enum SimplifyVertexFlags
        {
            /// <summary>
            /// Bits 0 and 1; combining both gives 3.
            /// </summary>
            Lock = 1 << 0,  // 锁定
            Protect = 1 << 1, // 保护
        }

        /// <summary>
        /// 顶点缓存统计
        /// </summary>
        public struct VertexCacheStatistics
        {
            /// <summary>
            /// Total count of vertices the simulated cache had to transform.
            /// </summary>
            public uint vertices_transformed; // 变换的顶点数
            /// <summary>
            /// Count of warps the simulation executed, driven by warp_size.
            /// </summary>
            public uint warps_executed;        // 执行的束数
            /// <summary>
            /// Transformed vertices per triangle; for example, 1200 transforms over 1000 triangles
            /// gives 1.2.
            /// </summary>
            public float acmr;                 // 平均缓存未命中率
            /// <summary>
            /// Transformed vertices per vertex; 1.0 means each vertex was transformed once.
            /// </summary>
            public float atvr;                 // 平均变换顶点率
        }

        /// <summary>
        /// 顶点获取统计
        /// </summary>
        public struct VertexFetchStatistics
        {
            /// <summary>
            /// Total bytes read from the vertex buffer during the simulated draw.
            /// </summary>
            public uint bytes_fetched;         // 获取的字节数
            /// <summary>
            /// bytes_fetched relative to the vertex buffer size, where 1.0 means each byte was
            /// fetched once.
            /// </summary>
            public float overfetch;            // 过度获取率
        }

        /// <summary>
        /// 流结构
        /// </summary>
        public struct Stream
        {
            /// <summary>
            /// Raw address of this stream's first element; it must stay valid and unmoved during
            /// any call that receives the array.
            /// </summary>
            public nint Data;                 // 数据指针
            /// <summary>
            /// Bytes per element that take part in comparisons; for example, 12 for a float3
            /// position.
            /// </summary>
            public nuint Size;                // 大小
            /// <summary>
            /// Bytes between consecutive elements, which may exceed Size when attributes are
            /// interleaved.
            /// </summary>
            public nuint Stride;              // 步长
        }

        /// <summary>
        /// 网格集合结构
        /// </summary>
        public struct Meshlet
        {
            /// <summary>
            /// Start of this meshlet's entries in the shared meshlet_vertices array.
            /// </summary>
            public uint VertexOffset;         // 顶点偏移
            /// <summary>
            /// Start of this meshlet's bytes in the shared meshlet_triangles array, three bytes per
            /// triangle.
            /// </summary>
            public uint TriangleOffset;       // 三角偏移
            /// <summary>
            /// Number of vertex entries from VertexOffset that belong to this meshlet.
            /// </summary>
            public uint VertexCount;           // 顶点数
            /// <summary>
            /// Number of triangles from TriangleOffset, covering TriangleCount * 3 bytes.
            /// </summary>
            public uint TriangleCount;         // 三角数
        }
    }
}
