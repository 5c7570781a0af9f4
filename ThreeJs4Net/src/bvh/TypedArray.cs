/*
 * Base for typed views over a shared byte buffer, held as a start offset plus an element count;
 * subclasses supply the element size and per-element access.
 */
using System;
using System.Runtime.CompilerServices;

namespace ThreeJs4Net.bvh;

public abstract class TypedArray {
	protected byte[] _buffer;
	protected int _byteOffset;
	protected int _length;


	protected TypedArray(byte[] buffer, int byteOffset, int length, int bytesPerElement)
	{
		if (buffer is null) {
			throw new ArgumentNullException(nameof(buffer));
		}
		if (byteOffset < 0 || byteOffset > buffer.Length) {
			throw new ArgumentOutOfRangeException(nameof(byteOffset));
		}
		if (length < 0) {
			throw new ArgumentOutOfRangeException(nameof(length));
		}
		// With 2-byte elements, an 8-byte buffer at offset 4 fits length 2 but rejects length 3.
		if (byteOffset + length * bytesPerElement > buffer.Length) {
			throw new ArgumentException("视图超出缓冲区范围");
		}

		this._buffer = buffer;
		this._byteOffset = byteOffset;
		this._length = length;
	}

	protected abstract void SetValue(int index, object value);
	protected abstract object GetValue(int index);

	public byte[] Buffer => this._buffer;
	public int ByteLength => this._length * this.BytesPerElement;
    public abstract int BytesPerElement { get; }
	public int Length => this._length;
	public int ByteOffset => this._byteOffset;
}
