using System;

namespace ThreeJs4Net.bvh;

public partial class Uint8Array : TypedArray<byte> {
	public override int BytesPerElement => 1;

	public Uint8Array(int length) : this(new byte[length], 0, length) { }

	protected override byte GetElement(int index)
	{
		return _buffer[this._byteOffset + index];
	}

	protected override void SetElement(int index, byte value)
	{
		_buffer[this._byteOffset + index] = value;
	}

	public void Set(byte[] array, int offset = 0)
	{
		if (array is null) {
			throw new ArgumentNullException(nameof(array));
		}
		if (offset < 0 || offset + array.Length > _length) {
			throw new ArgumentOutOfRangeException();
		}
		// A block copy is possible here because one element is one byte, so no endian conversion
		// is needed.
		System.Array.Copy(array, 0, this._buffer, this._byteOffset + offset, array.Length);
	}

	/// <summary>
	/// Returns a view sharing this buffer. Negative indices count from the end, and the default end
	/// reaches the last byte.
	/// </summary>
	public Uint8Array Subarray(int begin, int end = int.MaxValue)
	{
		// Handle negative indices
		if (begin < 0) {
			begin = this._length + begin;
		}
		if (end < 0) {
			end = this._length + end;
		}

		// Clamp values to valid ranges
		begin = Math.Max(0, Math.Min(begin, this._length));
		end = Math.Max(begin, Math.Min(end, this._length));

		// Create a new Uint8Array
		return new Uint8Array(this._buffer, this._byteOffset + begin, end - begin);
	}
}
