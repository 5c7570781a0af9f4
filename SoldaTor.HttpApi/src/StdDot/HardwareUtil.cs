using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace Alrato.Core.StdDot;

/// <summary>
/// 硬件/设备标识工具
/// </summary>
public static class HardwareUtil
{
    /// <summary>
    /// 生成本机机器码：对系统安装标识（Windows 的 MachineGuid，其他系统的 /etc/machine-id）
    /// 与计算机名取 SHA-256，得到 32 位大写十六进制串；同一台机器上保持不变。
    /// </summary>
    public static string GenerateMachineCode()
    {
        string? installId = null;
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                installId = key?.GetValue("MachineGuid") as string;
            }
            else if (File.Exists("/etc/machine-id"))
            {
                installId = File.ReadAllText("/etc/machine-id").Trim();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // 读不到安装标识时只用计算机名。
        }

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes((installId ?? string.Empty) + "|" + Environment.MachineName));
        return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty);
    }
}
