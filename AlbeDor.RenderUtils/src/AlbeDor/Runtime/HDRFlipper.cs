namespace AlbeDor.Runtime;

/// <summary>
/// Turns decoded HDR pixel rows upside down, so the first row becomes the last.
/// </summary>
internal static class HDRFlipper
{
    internal static void FlipHDRDataVerticallyInPlace<T>(T[] data, int width, int height, int channels)
    {
        int rowLength = width * channels;
        var row = new T[rowLength];
        for (int top = 0, bottom = height - 1; top < bottom; top++, bottom--)
        {
            System.Array.Copy(data, top * rowLength, row, 0, rowLength);
            System.Array.Copy(data, bottom * rowLength, data, top * rowLength, rowLength);
            System.Array.Copy(row, 0, data, bottom * rowLength, rowLength);
        }
    }
}
