using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace OpsTools.Services.Diagnostics;

/// <summary>Where one export went: the folder of report files and the zip beside it.</summary>
public sealed class ArchiveExport
{
    public ArchiveExport(string directory, string zipPath) { Directory = directory; ZipPath = zipPath; }
    public string Directory { get; }
    public string ZipPath { get; }
}

public static class ReportArchiveWriter
{
    /// <summary>
    /// Writes the files into a new folder "prefix_yyyyMMdd_HHmmss" under parentDirectory (a number
    /// is added when that name is taken) and packs the same files into a zip of the same name.
    /// </summary>
    public static ArchiveExport Write(string parentDirectory, string prefix, Dictionary<string, byte[]> files)
    {
        var stem = Path.Combine(parentDirectory, prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        var name = stem;
        for (int n = 2; Directory.Exists(name) || File.Exists(name + ".zip"); n++) name = stem + "_" + n;
        Directory.CreateDirectory(name);
        foreach (var file in files) File.WriteAllBytes(Path.Combine(name, file.Key), file.Value);
        var zip = name + ".zip";
        using (var stream = new FileStream(zip, FileMode.CreateNew, FileAccess.Write))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                using var entry = archive.CreateEntry(file.Key, CompressionLevel.Optimal).Open();
                entry.Write(file.Value, 0, file.Value.Length);
            }
        }
        return new ArchiveExport(name, zip);
    }
}
