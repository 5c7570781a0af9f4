/*
 * Keeps four typed views over one current byte buffer, plus a stack of earlier buffers. SetBuffer
 * saves the current buffer before switching to the new one. ClearBuffer drops the current buffer
 * and restores the most recently saved one, or leaves all views null when the stack is empty.
 */
using System.Collections.Generic;

namespace ThreeJs4Net.bvh;

public class BufferStack
{
    public Float32Array Float32Array;
    public Float64Array Float64Array;
    public Uint16Array Uint16Array;
    public Uint32Array Uint32Array;

    private readonly Stack<byte[]> _stack = new();

    private byte[] _prevBuffer;

    public void SetBuffer(byte[] buffer)
    {
        if (_prevBuffer != null) _stack.Push(_prevBuffer);

        _prevBuffer = buffer;

        Float32Array = new Float32Array(buffer);
        Float64Array = new Float64Array(buffer);
        Uint32Array = new Uint32Array(buffer);
        Uint16Array = new Uint16Array(buffer);
    }

    public void ClearBuffer()
    {
        _prevBuffer = null;

        Float32Array = null;
        Float64Array = null;
        Uint16Array = null;
        Uint32Array = null;

        // _prevBuffer is already null, so SetBuffer does not push the popped buffer back.
        if (_stack.Count != 0) SetBuffer(_stack.Pop());
    }
}
