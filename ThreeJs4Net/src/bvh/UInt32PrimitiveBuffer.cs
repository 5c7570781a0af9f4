/*
 * Keeps records of Stride uints in one flat array; Swap moves whole records while Get and Set
 * address single elements, so Length counts elements, not records.
 */
using System;

namespace ThreeJs4Net.bvh;

/// <summary>
/// Primitive buffer implementation using uint array.
/// </summary>
public sealed class UInt32PrimitiveBuffer : IPrimitiveBuffer {
	public readonly uint[] Data;

	public int Stride { get; }
	public int Length => Data.Length;

	public UInt32PrimitiveBuffer(int length, int stride)
	{
		Data = new uint[length];
		Stride = stride;
	}

	public UInt32PrimitiveBuffer(uint[] data, int stride)
	{
		this.Data = data;
		Stride = stride;
	}

	public void Swap(int leftIndex, int rightIndex)
	{
		int stride = this.Stride;
		uint[] data = this.Data;
		// With stride 2, Swap(1, 3) exchanges Data[2..3] with Data[6..7].
		int arrayLeftIndex = leftIndex * stride;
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

	// Added so UInt32 can be used for primitive index range in BVHNode
	public void InitializeIndices(int startOffset, int count)
	{
		int stride = this.Stride;
		// Fills the first count records starting at Data[0] with consecutive values: startOffset
		// 10, stride 2 and count 2 give 10, 11, 12, 13.
		for (int i = 0; i < count; i++)
		{
            for (int j = 0; j < stride; j++)
                Data[i * stride + j] = (uint)(startOffset + i * stride + j);
        }
    }
}
