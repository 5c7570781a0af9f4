using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTor.UpdateHost.Services;

internal sealed class MsiRunRequest
{
    public MsiRunRequest(string packagePath, string logPath, bool repair)
    {
        PackagePath = packagePath;
        LogPath = logPath;
        Repair = repair;
    }

    public string PackagePath { get; }
    public string LogPath { get; }
    public bool Repair { get; }
}

/// <summary>
/// Runs msiexec elevated ("runas"): /i installs, /fa repairs by reinstalling every file. The run is
/// unattended with a progress bar, never restarts Windows itself (3010 comes back instead) and writes
/// a verbose log. A declined elevation prompt (Windows error 1223) is returned as Cancelled.
/// </summary>
internal sealed class MsiRunner : IMsiRunner
{
    private const int ErrorCancelled = 1223;
    private const uint Success = 0, NoMoreItems = 259;
    /// <summary>
    /// INSTALLSTATE_DEFAULT: the product is installed for the current user or the machine.
    /// </summary>
    private const int InstallStateDefault = 5;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out uint database);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);
    [DllImport("msi.dll")] private static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll")] private static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll")] private static extern uint MsiCloseHandle(uint handle);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string productCode);

    /// <summary>
    /// Reads the package's ProductCode and asks Windows Installer whether that product is installed.
    /// </summary>
    public bool IsPackageRegistered(string packagePath)
    {
        uint database = 0, view = 0, record = 0;
        try
        {
            Check(MsiOpenDatabase(Path.GetFullPath(packagePath), IntPtr.Zero, out database), "open MSI");
            Check(MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = 'ProductCode'", out view), "open MSI property");
            Check(MsiViewExecute(view, 0), "query MSI property");
            var fetch = MsiViewFetch(view, out record);
            if (fetch == NoMoreItems) return false;
            Check(fetch, "read MSI property");
            var value = new StringBuilder(64);
            uint length = (uint)value.Capacity;
            Check(MsiRecordGetString(record, 1, value, ref length), "read MSI product code");
            return MsiQueryProductState(value.ToString()) == InstallStateDefault;
        }
        finally
        {
            if (record != 0) MsiCloseHandle(record);
            if (view != 0) MsiCloseHandle(view);
            if (database != 0) MsiCloseHandle(database);
        }
    }

    public async Task<PackageApplyResult> RunAsync(MsiRunRequest request, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
            Arguments = (request.Repair ? "/fa " : "/i ") + Quote(request.PackagePath) +
                        " /passive /norestart /l*v " + Quote(request.LogPath),
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Environment.SystemDirectory,
        };

        Process? process;
        try
        {
            process = Process.Start(start);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new PackageApplyResult(false, true, null, null, request.LogPath);
        }
        catch (Win32Exception ex)
        {
            return new PackageApplyResult(false, false, null, ex.Message, request.LogPath);
        }

        if (process is null)
        {
            return new PackageApplyResult(false, false, null, "msiexec could not be started.", request.LogPath);
        }

        using (process)
        {
            await Task.Run(() => process.WaitForExit(), cancellationToken).ConfigureAwait(false);
            return new PackageApplyResult(true, false, process.ExitCode, null, request.LogPath);
        }
    }

    private static string Quote(string path) => "\"" + Path.GetFullPath(path) + "\"";

    private static void Check(uint result, string operation)
    {
        if (result != Success) throw new InvalidDataException($"Cannot {operation} (Windows Installer error {result}).");
    }
}
