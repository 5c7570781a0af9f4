/*
 * Queries a Windows Installer package's Property table through msi.dll for the client runtime
 * marker and maps it to whether the desktop runtime must be installed first. Every msi.dll status
 * passes through Check, which turns any nonzero result into an InvalidDataException, and the
 * finally block closes each handle that was opened, on every exit path.
 */
using System;
using System.IO;
using System.Text;

namespace SoldaTor.Deployment;

/// <summary>
/// Reads the property of a Windows Installer package that names the client runtime it carries. A package without
/// the property is treated as needing the desktop runtime.
/// </summary>
public static class MsiClientRuntime
{
    public const string PropertyName = "LightningCadClientRuntime";
    public const string Framework = "net48";
    public const string Modern = "net10";
    private const uint Success = 0, NoMoreItems = 259;

    [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out uint database);
    [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);
    [System.Runtime.InteropServices.DllImport("msi.dll")] private static extern uint MsiViewExecute(uint view, uint record);
    [System.Runtime.InteropServices.DllImport("msi.dll")] private static extern uint MsiViewFetch(uint view, out uint record);
    [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint length);
    [System.Runtime.InteropServices.DllImport("msi.dll")] private static extern uint MsiCloseHandle(uint handle);

    public static bool RequiresDesktopRuntime(string packagePath)
    {
        uint database = 0, view = 0, record = 0; bool modern;
        try
        {
            // A null persist argument opens the database read-only.
            Check(MsiOpenDatabase(Path.GetFullPath(packagePath), IntPtr.Zero, out database), "open MSI");
            Check(MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = 'LightningCadClientRuntime'", out view), "open MSI property");
            Check(MsiViewExecute(view, 0), "query MSI property");
            var fetch = MsiViewFetch(view, out record);
            // Error 259 means the query returned no row, so a package lacking the property is
            // treated as modern; this early return still runs the finally block.
            if (fetch == NoMoreItems) return true;
            Check(fetch, "read MSI property");
            // The length goes in as the buffer size in characters; a longer value makes msi.dll
            // return a non-success code, which Check rejects.
            var value = new StringBuilder(64); uint length = (uint)value.Capacity;
            Check(MsiRecordGetString(record, 1, value, ref length), "read MSI runtime");
            // Only the exact values net48 and net10 are accepted; any other text throws.
            modern = value.ToString() switch
            {
                Framework => false,
                Modern => true,
                _ => throw new InvalidDataException("The MSI specifies an unsupported Client runtime."),
            };
        }
        finally
        {
            // Handles are released in reverse order of opening, and only those actually obtained,
            // since zero marks one never opened.
            if (record != 0) MsiCloseHandle(record);
            if (view != 0) MsiCloseHandle(view);
            if (database != 0) MsiCloseHandle(database);
        }
        return modern;
    }

    private static void Check(uint result, string operation)
    {
        if (result != Success) throw new InvalidDataException($"Cannot {operation} (Windows Installer error {result}).");
    }
}
