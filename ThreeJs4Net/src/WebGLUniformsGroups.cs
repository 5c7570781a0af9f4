/*
 * Packs uniforms groups into GL uniform buffer objects laid out by std140. On a group's first
 * update, prepareUniformsGroup computes each uniform's byte offset, its float scratch array and
 * the padded total size. createBuffer then allocates a buffer of that size on a free binding
 * point, and a dispose listener is registered. Every update refreshes the program's block mapping
 * through the state object and, at most once per render frame, updateBufferData rewrites only the
 * uniforms that hasUniformChanged reports, comparing them against cached copies kept per group.
 * The buffers, updateList and allocatedBindingPoints tables are shared by all groups and released
 * by the dispose handler or by dispose.
 */
using AlbeDor.MathLib;
using OpenTK.Graphics.OpenGL4;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ThreeJs4Net
{
    public class WebGLUniformsGroups
    {
        /// <summary>
        /// Read from GL once, when the type is first used, so a GL context must be current by then;
        /// it caps the binding point indexes handed out.
        /// </summary>
        public static readonly int maxBindingPoints = GL.GetInteger(GetPName.MaxUniformBufferBindings);

        private WebGLInfo info;
        private WebGLCapabilities capabilities;
        private WebGLState state;

        public WebGLUniformsGroups(WebGLInfo info, WebGLCapabilities capabilities, WebGLState state)
        {
            this.info = info;
            this.capabilities = capabilities;
            this.state = state;
        }

        /// <summary>
        /// Maps a group id to its GL buffer name; a null entry means the buffer has not been
        /// created yet or has been released.
        /// </summary>
        public JsObj<int, int?> buffers = new JsObj<int, int?>();
        /// <summary>
        /// Maps a group id to the render frame in which its data was last uploaded.
        /// </summary>
        public JsObj<int, int?> updateList = new JsObj<int, int?>();
        /// <summary>
        /// Binding point indexes currently held by groups; an index is free while it is absent from
        /// this list.
        /// </summary>
        public ListEx<int> allocatedBindingPoints = new ListEx<int>();

        public void bind(UniformsGroup uniformsGroup, WebGLProgram program)
        {
            int programHandle = program.program;
            state.uniformBlockBinding(uniformsGroup, programHandle);
        }

        public void update(UniformsGroup uniformsGroup, WebGLProgram program)
        {

            var buffer = buffers[uniformsGroup.id];
            // A missing buffer marks the group's first use, or its first use after a dispose, so
            // layout, buffer and dispose listener are set up in this order. createBuffer needs the
            // __size that prepareUniformsGroup writes.
            if (buffer == null)
            {
                prepareUniformsGroup(uniformsGroup);
                buffer = createBuffer(uniformsGroup);
                buffers[uniformsGroup.id] = buffer;
                EventHandler listener = onUniformsGroupsDispose;
                uniformsGroup.addEventListener("dispose", listener);
            }
            // ensure to update the binding points/block indices mapping for this program
            int programHandle = program.program;
            state.updateUBOMapping(uniformsGroup, programHandle);

            var frame = info.render.frame;
            // Comparing against the frame number means a group shared by several programs or
            // objects is uploaded only once per frame, however often update is called.
            if (updateList[uniformsGroup.id] != frame)
            {
                updateBufferData(uniformsGroup);
                // Ensure to flag the uniform group as updated after ALL updates are complete.
                updateList[uniformsGroup.id] = frame;
            }
        }

        int createBuffer(UniformsGroup uniformsGroup)
        {
            // The index is stored on the group so that the dispose handler can return it to the
            // free list.
            int bindingPointIndex = allocateBindingPointIndex();
            uniformsGroup.__bindingPointIndex = bindingPointIndex;
            int buffer = GL.GenBuffer();
            int size = uniformsGroup.__size;
            int usage = uniformsGroup.usage;
            GL.BindBuffer(BufferTarget.UniformBuffer, buffer);
            // A null data pointer only reserves __size bytes; the contents are written later by
            // updateBufferData through BufferSubData. The usage value is cast directly to a GL
            // buffer usage hint.
            GL.BufferData(BufferTarget.UniformBuffer, size, IntPtr.Zero, (BufferUsageHint)(usage));
            GL.BindBuffer(BufferTarget.UniformBuffer, 0);
            // Attaching the buffer to the binding point ties every program block mapped to that
            // index to this buffer.
            GL.BindBufferBase(BufferRangeTarget.UniformBuffer, bindingPointIndex, buffer);
            return buffer;
        }

        int allocateBindingPointIndex()
        {
            // Returns the lowest index not yet taken, so freed indexes are reused first.
            for (int i = 0; i < maxBindingPoints; i++)
            {
                if (this.allocatedBindingPoints.IndexOf(i) == -1)
                {
                    this.allocatedBindingPoints.Push(i);
                    return i;
                }
            }
            // When every index is taken, an error is logged and 0 is returned, so the group shares
            // binding point 0.
            console.error("THREE.WebGLRenderer: Maximum number of simultaneously usable uniforms groups reached.");
            return 0;

        }

        void updateBufferData(UniformsGroup uniformsGroup)
        {

            var buffer = buffers[uniformsGroup.id];
            var uniforms = uniformsGroup.uniforms;
            var cache = uniformsGroup.__cache;

            // The buffer stays bound for the whole loop because each BufferSubData below targets
            // the currently bound uniform buffer.
            GL.BindBuffer(BufferTarget.UniformBuffer, buffer.Value);

            for (int i = 0, il = uniforms.Length; i < il; i++)
            {
                var uniform = uniforms[i];
                if (this.hasUniformChanged(uniform, i, cache))
                {
                    int offset = uniform.__offset;
                    // A single value is wrapped in a one-element array so that scalar and array
                    // uniforms share the loops below; arrEleArrStartIndex is a float index into
                    // __data.
                    var arrEleArr = (uniform.value is Array ? uniform.value : new object[] { uniform.value });
                    var arrEleArray = arrEleArr as Array;

                    int arrEleArrStartIndex = 0;
                    // Arrays of scalars and vectors use a 16-byte stride per element, so element
                    // ii starts at float ii * 4. For float[] {1, 2}, __data becomes 1, _, _, _, 2,
                    // _, _, _, and the unwritten floats keep their previous contents.
                    if (isArrayEle(uniform))
                    {
                        var arrEleSize = this.getUniformSize((uniform.value as IList)[0], true);
                        var uniformData = uniform.__data as float[];
                        if (uniform.value is int[])
                        {
                            // The ints are reinterpreted bit for bit, not converted, so each float
                            // slot holds the exact integer bit pattern that the shader reads as an
                            // int.
                            var values = MemoryMarshal.Cast<int, float>(uniform.value as int[]);
                            Span<float> data = uniformData;
                            for (int ii = 0; ii < values.Length; ++ii)
                            {
                                data[ii * 4] = values[ii];
                            }
                        }
                        else if(uniform.value is float[])
                        {
                            var values = uniform.value as float[];
                            for (int ii = 0; ii < values.Length; ++ii)
                            {
                                int a = ii * 4;
                                uniformData[a] = values[ii];
                            }
                        }
                        else if(uniform.value is Vector3[])
                        {
                            // Each vec3 fills x, y and z of its 4-float slot; the fourth float is
                            // left untouched.
                            var values = uniform.value as Vector3[];
                            for (int ii = 0; ii < values.Length; ++ii)
                            {
                                var value = values[ii];
                                int a = ii * 4;
                                uniformData[a] = (float)value.X;
                                uniformData[a + 1] = (float)value.Y;
                                uniformData[a + 2] = (float)value.Z;
                            }
                        }
                        else if (uniform.value is Vector4[])
                        {
                            var values = uniform.value as Vector4[];
                            for (int ii = 0; ii < values.Length; ++ii)
                            {
                                var value = values[ii];
                                int a = ii * 4;
                                uniformData[a] = (float)value.X;
                                uniformData[a + 1] = (float)value.Y;
                                uniformData[a + 2] = (float)value.Z;
                                uniformData[a + 3] = (float)value.W;
                            } 
                        }
                        else
                        {
                            // Matrix3 elements are written with each column padded to 4 floats;
                            // other element types write themselves. Each element advances the
                            // start index by its storage in floats.
                            for (int ii = 0; ii < arrEleArray.Length; ii++)
                            {
                                if (arrEleArray.GetValue(ii) is Matrix3 m3)
                                {
                                    for (int c = 0; c < 3; c++)
                                        for (int r = 0; r < 3; r++)
                                            uniformData[arrEleArrStartIndex + c * 4 + r] = (float)m3.Elements[c * 3 + r];
                                }
                                else
                                {
                                    (arrEleArray.GetValue(ii) as IIOArray).ToArray(uniformData, arrEleArrStartIndex);
                                }
                                // A Matrix3 advances 12 floats and a Matrix4 16. Any other
                                // element, such as a Vector2, advances 4, because getUniformSize
                                // gives it the 16-byte array stride.
                                arrEleArrStartIndex += arrEleSize.storage / 4;
                            }
                        }

                    }
                    else
                    {
                        // Reached for single values and for arrays of types outside isArrayEle,
                        // such as Color[], where each element takes its own size without the
                        // 16-byte stride.
                        for (int ii = 0; ii < arrEleArray.Length; ii++)
                        {
                            var objVal = arrEleArray.GetValue(ii);
                            var arrEleSize = this.getUniformSize(objVal, false);
                            // For non-array values scalars and Matrix3 are packed here; the
                            // other types write themselves into __data before the upload
                            // below.
                            if (!(uniform.value is Array))
                            {
                                if (objVal is int || objVal is float)
                                {
                                    uniform.__data[0] = objVal;
                                    GL.BufferSubData(BufferTarget.UniformBuffer, (IntPtr)(offset + arrEleArrStartIndex), uniform.__data.byteSize(), (float[])uniform.__data);
                                }
                                else if (objVal is Matrix3)
                                {
                                    var value = objVal as Matrix3;
                                    // Note

                                    // - we declare 12 bytes just to comply with the std140 requirements
                                    // - Matrix3 elements are stored with 3 elements per column

                                    uniform.__data[0] = value.Elements[0];
                                    uniform.__data[1] = value.Elements[1];
                                    uniform.__data[2] = value.Elements[2];
                                    uniform.__data[3] = value.Elements[0];

                                    uniform.__data[4] = value.Elements[3];
                                    uniform.__data[5] = value.Elements[4];
                                    uniform.__data[6] = value.Elements[5];
                                    uniform.__data[7] = value.Elements[0];

                                    uniform.__data[8] = value.Elements[6];
                                    uniform.__data[9] = value.Elements[7];
                                    uniform.__data[10] = value.Elements[8];
                                    uniform.__data[11] = value.Elements[0];
                                }
                                else if (objVal is IIOArray ioArr)
                                {
                                    // Sized to the slot, so a colour writes r, g and b but not its alpha.
                                    var values = ioArr.ToArray(new double[uniform.__data.Count], 0);
                                    for (int k = 0; k < values.Length; k++) uniform.__data[k] = (float)values[k];
                                }

                            }
                            else
                            {

                                if (objVal is int || objVal is float)
                                {
                                    // In such arrays the elements are packed back to back by
                                    // storage; for example, a Color[] advances 3 floats per
                                    // element.
                                    uniform.__data[arrEleArrStartIndex] = objVal;
                                }
                                else
                                {
                                    (objVal as IIOArray).ToArray(uniform.__data as float[], arrEleArrStartIndex);
                                }
                                arrEleArrStartIndex += arrEleSize.storage / 4;
                            }
                        }
                    }
                    // The whole __data of a changed uniform is rewritten at its byte offset, so
                    // partial updates happen one uniform at a time.
                    GL.BufferSubData(BufferTarget.UniformBuffer, (IntPtr)offset, uniform.__data.byteSize(), (float[])uniform.__data);
                }
            }
            GL.BindBuffer(BufferTarget.UniformBuffer, 0);
        }

        bool hasUniformChanged(Uniform uniform, int index, JsObj<int, object> cache)
        {
            // An explicit false skips the uniform and leaves its cache untouched; needsUpdate must
            // have a value here.
            if (!uniform.needsUpdate.Value)
            {
                return false;
            }
            // With cache checking turned off, the uniform is uploaded every time the group is.
            if (uniform.checkUBOCahce == false)
            {
                return true;
            }

            var value = uniform.value;
            // The first check for an index fills the cache and reports a change, which produces
            // the initial upload. Elements other than ints and floats are cloned through their
            // clone method, so later edits to the live objects do not alter the cache.
            if (cache[index] == null)
            {
                if (value is float || value is int || value is UInt32)
                {
                    cache[index] = value;
                }
                else
                {
                    var arrEleArr = (value is Array ? value : new object[] { value });
                    var arr = new ListEx<object>();
                    var arrEleArray = arrEleArr as Array;
                    for (int i = 0; i < arrEleArray.Length; i++)
                    {
                        var arrEle = arrEleArray.GetValue(i);
                        if (arrEle is float || arrEle is int)
                            arr.Push(arrEle);
                        else
                            arr.Push(arrEle.InvokeMethod("clone"));
                    }
                    cache[index] = arr.ToArray();
                }
                return true;
            }
            else
            {
                if (value is int || value is UInt32 || value is float)
                {
                    if (cache[index] != value)
                    {
                        cache[index] = value;
                        return true;
                    }
                }
                else
                {
                    var arrEleArr1 = (cache[index] is Array ? cache[index] : new object[] { cache[index] });
                    var arrEleArr = (value is Array ? value : new object[] { value });
                    var arrEleArray1 = arrEleArr1 as Array;
                    var arrEleArray = arrEleArr as Array;
                    // Elements are compared in order. At the first mismatch, that element and
                    // every later one are copied into the cached entries, so the cache matches the
                    // value again and true is returned. For cached {a, b, c} with b changed, b and
                    // c are copied and a is kept.
                    for (int i = 0; i < arrEleArray1.Length; i++)
                    {
                        var arrEle1 = arrEleArray1.GetValue(i);
                        var arrEle = arrEleArray.GetValue(i);
                        var arrEleEqu = false;
                        if (arrEle1 is IIOArray)
                        {
                            arrEleEqu = (arrEle1 as IIOArray).Equals(arrEle as IIOArray);

                            if (!arrEleEqu)
                            {
                                for (int ii = i; ii < arrEleArray1.Length; ii++)
                                {
                                    arrEleArray1.GetValue(ii).InvokeMethod("copy", arrEleArray.GetValue(ii));
                                }
                            }
                        }
                        else
                        {
                            if (arrEle is float)
                                arrEleEqu = (float)arrEle1 == (float)arrEle;
                            else
                                arrEleEqu = (int)arrEle1 == (int)arrEle;

                            if (!arrEleEqu)
                            {
                                for (int ii = i; ii < arrEleArray1.Length; ii++)
                                {
                                    arrEleArray1.SetValue(arrEleArray.GetValue(ii), ii);
                                }
                            }

                        }

                        if (!arrEleEqu) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// boundary is the byte alignment a value needs and storage is the number of bytes it
        /// occupies; for arrays both are summed over the elements.
        /// </summary>
        private struct UniformsGroupInfo
        {
            public int boundary;
            public int storage;
        }
        /// <summary>
        /// Gives each uniform a byte offset and a float scratch array, and gives the group a padded
        /// size and an empty cache. It must run before createBuffer and updateBufferData.
        /// </summary>
        object prepareUniformsGroup(UniformsGroup uniformsGroup)
        {
            // determine total buffer size according to the STD140 layout
            // Hint: STD140 is the only supported layout in WebGL2
            var uniforms = uniformsGroup.uniforms;
            var offset = 0;
            var chunkSize = 16;
            var chunkOffset = 0;

            for (int i = 0, l = uniforms.Length; i < l; i++)
            {
                var uniform = uniforms[i];
                var info = new UniformsGroupInfo { boundary = 0, storage = 0 };
                Array arrEleArr = null;
                if (uniform.value is Array)
                {
                    arrEleArr = uniform.value as Array;
                }
                else
                {
                    arrEleArr = new object[] { uniform.value };
                }

                var isArrEle = isArrayEle(uniform);

                {
                    for (int ii = 0; ii < arrEleArr.Length; ii++)
                    {
                        var arrEleValue = arrEleArr.GetValue(ii);
                        // Sizes are summed over the elements, so a float[3] takes 3 × 16 = 48
                        // bytes and a Matrix3[2] takes 96.
                        var infoSingle = getUniformSize(arrEleValue, isArrEle);
                        info.boundary += infoSingle.boundary;
                        info.storage += infoSingle.storage;
                    }
                }

                // the following two properties will be used for partial data upload
                uniform.__data = new float[info.storage / 4]; // Note: only support float[]
                uniform.__offset = offset;

                // Values smaller than a chunk are first aligned to their own boundary; chunk
                // padding is added only when the value would cross a 16-byte chunk; a value that
                // starts exactly on a boundary is never moved.
                if (i > 0)
                {
                    // Example with a float, then a vec3, then a float. The first float sits at 0,
                    // leaving offset at 4. The vec3 has boundary 16, which is not below chunkSize,
                    // so this test is skipped. chunkOffset 4 leaves 12 bytes, fewer than 16, so
                    // the vec3 is padded to 16 and offset becomes 28. The last float is already
                    // 4-aligned at 28 and fits in the 4 bytes left in its chunk, so it stays at 28
                    // and offset ends at 32.
                    if (info.boundary > 0 && info.boundary < chunkSize && offset % info.boundary != 0)
                    {
                        // For a vec2 that follows a float, offset 4 is raised to 8, the vec2's own
                        // boundary.
                        offset += info.boundary - offset % info.boundary;
                        uniform.__offset = offset;
                    }
                    chunkOffset = offset % chunkSize;
                    var remainingSizeInChunk = chunkSize - chunkOffset;
                    // check for chunk overflow
                    if ((chunkOffset != 0) && (remainingSizeInChunk - info.boundary < 0))
                    {
                        // add padding and adjust offset
                        offset += chunkSize - chunkOffset;
                        uniform.__offset = offset;
                    }
                }

                offset += info.storage;
            }

            // ensure correct final padding
            chunkOffset = offset % chunkSize;
            // The total is rounded up to a whole 16-byte chunk, so an offset of 20 gives a size of
            // 32.
            if (chunkOffset > 0) offset += chunkSize - chunkOffset;
            uniformsGroup.__size = offset;
            uniformsGroup.__cache = new JsObj<int, object>();
            return this;
        }

        bool isArrayEle(Uniform uniform)
        {
            // Only these array types get the 16-byte element stride; other arrays, such as
            // Color[], are sized element by element without it.
            return uniform.value is float[] || uniform.value is int[] || uniform.value is Vector2[] || uniform.value is Vector3[] || uniform.value is Vector4[] || uniform.value is Matrix3[] || uniform.value is Matrix4[];
        }
        /**
        * Gets the byte length for a value.
        *
        * @param {any} value - The value to calculate the byte length for.
        * @return {number} The byte length.
        */
        UniformsGroupInfo getUniformSize(object value, bool isArrayEle)
        {
            var info = new UniformsGroupInfo { boundary = 0, storage = 0 };
            // Matrices are exempt because their own sizes are already multiples of 16 bytes.
            if (isArrayEle && (!(value is Matrix3) && !(value is Matrix4)))
            {
                // stride of 16 bytes
                info.boundary = 16;
                info.storage = 16;
                return info;
            }
            if (value is float || value is int)
            {
                // float/int
                info.boundary = 4;
                info.storage = 4;
            }
            else if (value is Vector2)
            {
                // vec2
                info.boundary = 8;
                info.storage = 8;
            }
            else if (value is Vector3 || value is Color)
            {
                // vec3
                info.boundary = 16;
                info.storage = 12; // evil: vec3 must start on a 16-byte boundary but it only consumes 12 bytes
            }
            else if (value is Vector4)
            {
                // vec4
                info.boundary = 16;
                info.storage = 16;
            }
            else if (value is Matrix3)
            {
                // mat3 (in STD140 a 3x3 matrix is represented as 3x4)
                info.boundary = 48;
                info.storage = 48;
            }
            else if (value is Matrix4)
            {
                // mat4
                info.boundary = 64;
                info.storage = 64;
            }
            else if (value is Texture)
            {
                console.warn("THREE.WebGLRenderer: Texture samplers can not be part of an uniforms group.");
            }
            else
            {
                console.warn("THREE.WebGLRenderer: Unsupported uniform value type.", value);
            }
            // Textures and unsupported types keep boundary and storage at 0 after the warning, so
            // they take no space in the layout.
            return info;
        }
        void onUniformsGroupsDispose(EventArgs _event)
        {
            // Cleanup runs only when the renderer's own context is current; otherwise the tables
            // are left as they are.
            if (info.isCurrentCtx())
            {

                var uniformsGroup = _event.target as UniformsGroup;
                uniformsGroup.removeEventListener("dispose", onUniformsGroupsDispose);
                var index = this.allocatedBindingPoints.IndexOf(uniformsGroup.__bindingPointIndex.Value);
                
                // Splicing with an empty insert removes the index, which makes it available to the
                // next allocateBindingPointIndex call.
                if (index >= 0)
                {
                    this.allocatedBindingPoints.Splice(index, 1, Array.Empty<int>());
                }
                var buffer = this.buffers[uniformsGroup.id];
                if (buffer != null)
                    GL.DeleteBuffer(buffer.Value);
                // Clearing both entries makes a later update of the same group repeat first-use
                // setup, including taking a new binding point.
                this.buffers[uniformsGroup.id] = null;
                this.updateList[uniformsGroup.id] = null;
            }
        }
        /*
        * Frees the GPU-related resources allocated by this instance. Call this
        * method whenever this instance is no longer used in your app.
        */
        public void dispose()
        {

            // Every created buffer is deleted and the tables are then replaced, so all binding
            // points count as free again.
            foreach (var kp in buffers)
            {
                if(kp.Value != null )
                    GL.DeleteBuffer(kp.Value.Value);
            }

            this.allocatedBindingPoints = new ();
            this.buffers = new ();
            this.updateList = new ();

        }
    }
}
