/*
 * Pairs a file path, set at construction, with a settable FileStatus, and keeps one static
 * dictionary from string keys to FileStatus that is shared across the process.
 */
using System.Buffers;
using System.Text.Json;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core.Json
{
    public class CyreVelFile
    {
        public FileStatus Status { get; set; }
        public string FilePath { get; set; }
        public CyreVelFile(string filePath)
        {
            FilePath = filePath;
        }
    }
    public class DwgManager
    {
        public static Dictionary<string, FileStatus> DwgCollection = new Dictionary<string, FileStatus>();
    }
}
