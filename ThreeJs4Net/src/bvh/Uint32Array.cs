/*
 * Exposes a byte buffer as little-endian uint elements whatever the machine byte order, built from
 * a length or from copied arrays, with bulk Set, Subarray views and Clone. Subarray shares the
 * buffer, so writes through a view show in the parent, while Clone copies the bytes.
 */
using System;
using System.Buffers.Binary;
using System.Linq;

namespace ThreeJs4Net.bvh;

public partial class Uint32Array : TypedArray<uint> {
	public override int BytesPerElement => 4;

	public Uint32Array(int length) : this(new byte[length * 4], 0, length) { }

    /// <summary>
    /// Negative ints keep their bit pattern: -1 is stored as 4294967295.
    /// </summary>
    public Uint32Array(int[] array) : this(array.Length)
	{
		if (array is null) {
			throw new ArgumentNullException(nameof(array));
		}
		for (int i = 0; i < array.Length; i++)
			this.SetElement(i, (uint)array[i]);
    }

	public Uint32Array(uint[] array) : this(array.Length)
	{
		if (array is null) {
			throw new ArgumentNullException(nameof(array));
		}
		this.Set(array);
	}

	protected override uint GetElement(int index)
	{
		int offset = this._byteOffset + (index * 4);
		return BinaryPrimitives.ReadUInt32LittleEndian(_buffer.AsSpan(offset, 4));
	}

	protected override void SetElement(int index, uint value)
	{
		int offset = this._byteOffset + (index * 4);
		BinaryPrimitives.WriteUInt32LittleEndian(_buffer.AsSpan(offset, 4), value);
	}

	public void Set(uint[] array, int offset = 0)
	{
		if (array is null) {
			throw new ArgumentNullException(nameof(array));
		}
		// The copy must fit inside the view: with length 4, three values fit at offset 1 but not
		// at offset 2.
		if (offset < 0 || offset + array.Length > _length) {
			throw new ArgumentOutOfRangeException();
		}
		for (int i = 0; i < array.Length; i++)
			this.SetElement(offset + i, array[i]);
   }

	/// <summary>
	/// Returns a view over the same buffer. Negative indices count from the end, and the default
	/// end reaches the end of the array.
	/// </summary>
	public Uint32Array Subarray(int begin, int end = int.MaxValue)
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
		// For length 10, Subarray(-3) covers elements 7 to 9; an end before begin is raised to
		// begin, which gives an empty view.
		end = Math.Max(begin, Math.Min(end, this._length));

		// Create a new Uint32Array
		return new Uint32Array(this._buffer, this._byteOffset + (begin * 4), end - begin);
	}

	public Uint32Array Clone()
	{
		return new Uint32Array(_buffer.ToArray(),
				this._byteOffset,
				this._length);
    }
}
