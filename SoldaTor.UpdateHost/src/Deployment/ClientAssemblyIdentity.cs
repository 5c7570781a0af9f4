using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SoldaTor.Deployment;

/// <summary>Identifies the client executable, either as a .NET Framework assembly or as a modern AppHost deployment.</summary>
public static class ClientAssemblyIdentity
{
    /// <summary>Reports whether Windows identifies a file as managed .NET Framework code rather than an AppHost.</summary>
    public static bool IsFramework(string executablePath)
    {
        // Read validates the file name and, for an AppHost, the managed entry assembly; any
        // mismatch throws here, so an invalid client is never classified at all.
        Read(executablePath);
        // GetAssemblyName succeeds only on a managed image, so a native AppHost lands in the catch
        // and reports false.
        try { AssemblyName.GetAssemblyName(executablePath); return true; }
        catch (BadImageFormatException) { return false; }
    }

    /// <summary>Reads the executable, falling back to its managed entry assembly when the native lightweight AppHost is present.</summary>
    public static AssemblyName Read(string executablePath)
    {
        // The name check comes before any file is opened, so a wrong path fails the same way for
        // both build kinds.
        if (!string.Equals(Path.GetFileName(executablePath), "SoldaTor.Client.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The client executable name is invalid.");
        }
        AssemblyName result;
        try { result = AssemblyName.GetAssemblyName(executablePath); }
        catch (BadImageFormatException)
        {
            /*
             * AssemblyName cannot read the apphost's identity. Use the .NET startup files beside it and the
             * apphost's version resource to identify the app-local DLL.
             */
            var directory = Path.GetDirectoryName(Path.GetFullPath(executablePath));
            foreach (var item in new[] { "SoldaTor.Client.dll", "SoldaTor.Client.runtimeconfig.json", "SoldaTor.Client.deps.json" })
            {
                if (!File.Exists(Path.Combine(directory, item))) throw new FileNotFoundException("The modern client deployment is incomplete.", Path.Combine(directory, item));
            }
            // Identity comes from the app-local DLL, which the loop above has proven to exist
            // alongside its runtimeconfig and deps files.
            result = AssemblyName.GetAssemblyName(Path.Combine(directory, "SoldaTor.Client.dll"));
            var executableInfo = FileVersionInfo.GetVersionInfo(executablePath);
            if (!string.Equals(executableInfo.OriginalFilename, "SoldaTor.Client.dll", StringComparison.OrdinalIgnoreCase) ||
                result.Version is null || executableInfo.FileMajorPart != result.Version.Major ||
                executableInfo.FileMinorPart != result.Version.Minor ||
                executableInfo.FileBuildPart != result.Version.Build ||
                executableInfo.FilePrivatePart != result.Version.Revision)
            {
                throw new InvalidDataException("The client apphost identity does not match its managed entry assembly.");
            }
        }
        // Ordinal comparison, so a differently cased assembly name is rejected even though the
        // file-name checks ignore case.
        if (!string.Equals(result.Name, "SoldaTor.Client", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The entry assembly is not SoldaTor.Client.");
        }
        return result;
    }
}
