/*
 * How a file path is expressed, None, Absolute or Relative, with None as zero.
 */
namespace AlbeDor.Runtime
{
    public enum FilePathType
    {
        None,
        Absolute,
        Relative
    }
}
