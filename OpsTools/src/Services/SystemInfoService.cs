using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

namespace OpsTools.Services;

public sealed class SystemInfo
{
    public string OsName { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string OsArchitecture { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string SystemDirectory { get; set; } = "";
    public string TotalPhysicalMemoryGb { get; set; } = "";
    public string SystemUptime { get; set; } = "";
    /// <summary>What could not be read; the values it concerns stay empty.</summary>
    public List<string> Errors { get; } = new();
}

/// <summary>Reads the operating system from Win32_OperatingSystem (WMI) and the process environment.</summary>
public sealed class SystemInfoService
{
    public SystemInfo GetSystemInfo(CancellationToken token)
    {
        var info = new SystemInfo
        {
            ComputerName = Environment.MachineName,
            UserName = Environment.UserDomainName + "\\" + Environment.UserName,
            SystemDirectory = Environment.SystemDirectory
        };
        token.ThrowIfCancellationRequested();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, OSArchitecture, TotalVisibleMemorySize, LastBootUpTime FROM Win32_OperatingSystem");
            using var results = searcher.Get();
            foreach (ManagementObject os in results)
            {
                using (os)
                {
                    info.OsName = (os["Caption"] as string ?? "").Trim();
                    info.OsVersion = os["Version"] as string ?? "";
                    info.OsArchitecture = os["OSArchitecture"] as string ?? "";
                    if (os["TotalVisibleMemorySize"] is ulong kb) info.TotalPhysicalMemoryGb = (kb / 1024.0 / 1024.0).ToString("F1") + " GB";
                    if (os["LastBootUpTime"] is string boot)
                    {
                        var uptime = DateTime.Now - ManagementDateTimeConverter.ToDateTime(boot);
                        info.SystemUptime = $"{(int)uptime.TotalDays} 天 {uptime.Hours} 小时 {uptime.Minutes} 分钟";
                    }
                }
            }
        }
        catch (Exception ex) { info.Errors.Add("Win32_OperatingSystem：" + ex.Message); }
        return info;
    }
}
