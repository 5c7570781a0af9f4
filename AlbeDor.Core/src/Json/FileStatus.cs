/*
 * File access states: read, write, or both, implicitly numbered 0 to 2.
 */
namespace AlbeDor.Core.Json
{
    public enum FileStatus
    {
        Read,
        Write,
        ReadWrite
    }
}
