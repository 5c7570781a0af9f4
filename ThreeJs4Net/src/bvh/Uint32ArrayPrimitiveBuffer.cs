/*
 * Swaps and addresses records of Stride elements held in a Uint32Array, so each access goes
 * through its bounds-checked, little-endian indexer; Length counts elements, and a null array is
 * rejected.
 */
using System;

namespace ThreeJs4Net.bvh;

/// <summary>
/// Primitive buffer implementation using Uint32Array.
/// </summary>
public sealed class Uint32ArrayPrimitiveBuffer : IPrimitiveBuffer {
	public readonly Uint32Array Data;
	public int Stride { get; }
	public int Length => Data.Length;

	public Uint32ArrayPrimitiveBuffer(Uint32Array data, int stride)
	{
		Data = data ?? throw new ArgumentNullException(nameof(data));
		Stride = stride;
	}

	public void Swap(int leftIndex, int rightIndex)
	{
		int stride = this.Stride;
		Uint32Array data = this.Data;
		int arrayLeftIndex = leftIndex * stride;
		// With stride 3, Swap(0, 2) exchanges elements 0..2 with 6..8.
		int arrayRightIndex = rightIndex * stride;

		for(int i = 0;i < stride; i++) {
			uint tmp = data[arrayLeftIndex + i];
			data[arrayLeftIndex + i] = data[arrayRightIndex + i];
			data[arrayRightIndex + i] = tmp;
		}
	}

	public uint Get(int index)
	{
		return Data[index];
	}

	public void Set(int index, uint value)
	{
		Data[index] = value;
	}
}
