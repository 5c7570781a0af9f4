/*
 * Stores records of Stride ushorts in one flat array; Swap exchanges whole records element by
 * element, while Get, Set and Length work on single elements.
 */
namespace ThreeJs4Net.bvh;

/// <summary>
/// Primitive buffer implementation using ushort array.
/// </summary>
public sealed class UInt16PrimitiveBuffer : IPrimitiveBuffer {
	public readonly ushort[] Data;

	public int Stride { get; }
	public int Length => Data.Length;

	public UInt16PrimitiveBuffer(int length, int stride)
	{
		Data = new ushort[length];
		Stride = stride;
	}

	public UInt16PrimitiveBuffer(ushort[] data, int stride)
	{
		this.Data = data;
		Stride = stride;
	}

	public void Swap(int leftIndex, int rightIndex)
	{
		int stride = this.Stride;
		ushort[] data = this.Data;
		// Record indices are multiplied by the stride to find the first element of each record.
		int arrayLeftIndex = leftIndex * stride;
		int arrayRightIndex = rightIndex * stride;

		for(int i = 0;i < stride; i++) {
			ushort tmp = data[arrayLeftIndex + i];
			data[arrayLeftIndex + i] = data[arrayRightIndex + i];
			data[arrayRightIndex + i] = tmp;
		}
	}

	public ushort Get(int index)
	{
		return Data[index];
	}

	public void Set(int index, ushort value)
	{
		Data[index] = value;
	}

	public void InitializeIndices(int startOffset, int count)
	{
		int stride = this.Stride;
		// Writes start at Data[0] whatever startOffset is; in an unchecked context, values above
		// 65535 wrap in the ushort cast.
		for (int i = 0; i < count; i++)
		{
            for (int j = 0; j < stride; j++)
                Data[i * stride + j] = (ushort)(startOffset + i * stride + j);
        }
    }
}
