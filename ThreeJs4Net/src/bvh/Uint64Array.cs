using System;
using System.Buffers.Binary;

namespace ThreeJs4Net.bvh;

public partial class Uint64Array : TypedArray<ulong> {
	public override int BytesPerElement => 8;

	/// <summary>
	/// Length counts elements; each element takes 8 bytes.
	/// </summary>
	public Uint64Array(int length) : this(new byte[length * 8], 0, length) { }

	protected override ulong GetElement(int index)
	{
		int offset = this._byteOffset + (index * 8);
		// Storage is always little-endian, whatever the host byte order.
		return BinaryPrimitives.ReadUInt64LittleEndian(_buffer.AsSpan(offset, 8));
	}

	protected override void SetElement(int index, ulong value)
	{
		int offset = this._byteOffset + (index * 8);
		BinaryPrimitives.WriteUInt64LittleEndian(_buffer.AsSpan(offset, 8), value);
	}

	public void Set(ulong[] array, int offset = 0)
	{
		if (array is null) {
			throw new ArgumentNullException(nameof(array));
		}
		// The whole source must fit from offset onward, otherwise nothing is written.
		if (offset < 0 || offset + array.Length > _length) {
			throw new ArgumentOutOfRangeException();
		}
		for (int i = 0; i < array.Length; i++)
			this.SetElement(offset + i, array[i]);
	}

	/// <summary>
	/// Returns a view sharing this buffer; negative indices count from the end, and the default end
	/// reaches the end of the array.
	/// </summary>
	public Uint64Array Subarray(int begin, int end = int.MaxValue)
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
		// End is never below begin, so a reversed range gives an empty view.
		end = Math.Max(begin, Math.Min(end, this._length));

		// Create a new Uint64Array
		return new Uint64Array(this._buffer, this._byteOffset + (begin * 8), end - begin);
	}
}
