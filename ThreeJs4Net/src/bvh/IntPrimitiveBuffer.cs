/*
 * Keeps primitives in a flat int array where primitive i takes Stride consecutive entries starting
 * at i times Stride; Length counts entries, not primitives. The second constructor keeps the given
 * array as is, so changes show up in the caller's array.
 */
namespace ThreeJs4Net.bvh
{
  public sealed class IntPrimitiveBuffer : IPrimitiveBuffer
  {
    public readonly int[] Data;

    public int Stride { get; }
    public int Length => Data.Length;

    public IntPrimitiveBuffer(int length, int stride)
    {
      Data = new int[length];
      Stride = stride;
    }

    public IntPrimitiveBuffer(int[] data, int stride)
    {
      Data = data;
      Stride = stride;
    }

    public void Swap(int leftIndex, int rightIndex)
    {
        int stride = Stride;
        int[] buffer = Data;

        int lStart = leftIndex * stride;
        int rStart = rightIndex * stride;

        // Moves whole blocks: with stride 3, Swap(1, 4) exchanges entries 3 to 5 with entries 12
        // to 14.
        for (int i = 0; i < stride; i++)
        {
            int tmp = buffer[lStart + i];
            buffer[lStart + i] = buffer[rStart + i];
            buffer[rStart + i] = tmp;
        }
    }

    public int Get(int index)
    {
      return Data[index];
    }

    public void Set(int index, int value)
    {
      Data[index] = value;
    }

    public int GetPrimitiveStart(int primitiveIndex)
    {
      return primitiveIndex * Stride;
    }

    public void InitializeIndices(int startOffset, int count)
    {
      int stride = Stride;
      for (int i = 0; i < count; i++)
      {
        for (int s = 0; s < stride; s++)
        {
          // Fills from entry 0 with values counting up from startOffset: count 2, stride 3 and
          // offset 6 write 6 through 11.
          Data[i * stride + s] = startOffset + i * stride + s;
        }
      }
    }
  }
}
