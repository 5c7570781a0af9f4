using System;
using System.Buffers.Binary;

namespace ThreeJs4Net.bvh;

public partial class Uint16Array : TypedArray<ushort> {
	public override int BytesPerElement => 2;

	/// <summary>
	/// Length counts elements, not bytes: a length of 10 allocates a 20-byte buffer.
	/// </summary>
	public Uint16Array(int length) : this(new byte[length * 2], 0, length) { }

	/// <summary>
	/// Each short is reinterpreted as ushort, so -1 is stored as 65535.
	/// </summary>
	public Uint16Array(short[] array) : this(array.Length)
	{
		// The chained constructor reads array.Length first, so a null array throws
		// NullReferenceException before this check is reached.
		if (array is null) {
			throw new ArgumentNullException(nameof(array));
		}
		for (int i = 0; i < array.Length; i++)
			this.SetElement(i, (ushort)array[i]);
    }

	public Uint16Array(ushort[] array) : this(array.Length)
	{
		if (array is null) {
			throw new ArgumentNullException(nameof(array));
		}
		this.Set(array);
	}

	protected override ushort GetElement(int index)
	{
		int offset = _byteOffset + (index * 2);
		// Storage is always little-endian, whatever the host byte order.
		return BinaryPrimitives.ReadUInt16LittleEndian(_buffer.AsSpan(offset, 2));
	}

	protected override void SetElement(int index, ushort value)
	{
        int offset = _byteOffset + (index * 2);
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(offset, 2), value);
    }

	public void Set(ushort[] array, int offset = 0)
	{
		if (array is null) {
			throw new ArgumentNullException(nameof(array));
		}
		// The whole source must fit from offset onward; a partial copy is never made.
		if (offset < 0 || offset + array.Length > _length) {
			throw new ArgumentOutOfRangeException();
		}
		for (int i = 0; i < array.Length; i++)
			this.SetElement(offset + i, array[i]);
	}

	/// <summary>
	/// The result is a view sharing this buffer, so writes through either one are seen by both.
	/// </summary>
	public Uint16Array Subarray(int begin, int end = int.MaxValue)
	{
		// Handle negative indices
		if (begin < 0) {
			// A negative index counts from the end: with length 10, begin = -3 becomes 7.
			begin = this._length + begin;
		}
		if (end < 0) {
			// A negative end counts from the end: -1 becomes length - 1, so the last element is
			// excluded; the default end reaches the end of the array.
			end = this._length + end;
		}

		// Clamp values to valid ranges
		begin = Math.Max(0, Math.Min(begin, this._length));
		// End is never below begin, so a reversed range gives an empty view instead of a negative
		// length.
		end = Math.Max(begin, Math.Min(end, this._length));

		// Create a new Uint16Array
		return new Uint16Array(this._buffer, this._byteOffset + (begin * 2), end - begin);
	}
}
