using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace OpsTools.Services;

public sealed class HardwareInfo
{
    public string ProcessorName { get; set; } = "";
    public string ProcessorCores { get; set; } = "";
    public string ProcessorArchitecture { get; set; } = "";
    public string TotalMemory { get; set; } = "";
    public string VideoController { get; set; } = "";
    public string DiskInfo { get; set; } = "";
    /// <summary>One line per WMI class that could not be read.</summary>
    public List<string> Errors { get; } = new();
}

/// <summary>Reads processor, memory, display adapters and fixed disks from WMI; each class is read on its own.</summary>
public sealed class HardwareInfoService
{
    public HardwareInfo GetHardwareInfo(CancellationToken token)
    {
        var info = new HardwareInfo { ProcessorArchitecture = RuntimeInformation.OSArchitecture.ToString() };
        Query(info, token, "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", "Win32_Processor", rows =>
        {
            info.ProcessorName = string.Join("；", rows.Select(r => (r["Name"] as string ?? "").Trim()));
            info.ProcessorCores = string.Join("；", rows.Select(r => r["NumberOfCores"] + " 核 / " + r["NumberOfLogicalProcessors"] + " 线程"));
        });
        Query(info, token, "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "Win32_ComputerSystem", rows =>
            info.TotalMemory = string.Join("；", rows.Select(r => r["TotalPhysicalMemory"] is ulong bytes ? Gb(bytes) : "")));
        Query(info, token, "SELECT Name, DriverVersion FROM Win32_VideoController", "Win32_VideoController", rows =>
            info.VideoController = string.Join("；", rows.Select(r => r["Name"] + "（驱动 " + r["DriverVersion"] + "）")));
        Query(info, token, "SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3", "Win32_LogicalDisk", rows =>
            info.DiskInfo = string.Join("；", rows.Select(r => r["DeviceID"] + " 可用 " + (r["FreeSpace"] is ulong free ? Gb(free) : "?") + " / 共 " + (r["Size"] is ulong size ? Gb(size) : "?"))));
        return info;
    }

    private static string Gb(ulong bytes) => (bytes / 1024.0 / 1024.0 / 1024.0).ToString("F1") + " GB";

    private static void Query(HardwareInfo info, CancellationToken token, string query, string name, Action<List<ManagementBaseObject>> read)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            var rows = results.Cast<ManagementBaseObject>().ToList();
            try { read(rows); }
            finally { foreach (var row in rows) row.Dispose(); }
        }
        catch (Exception ex) { info.Errors.Add(name + "：" + ex.Message); }
    }
}
