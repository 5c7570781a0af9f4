/*
 * Identifies and checks the client process that requested an update, waits for it to exit, lists
 * processes that block installation, and restarts the client. OpenAndValidateClient ties the
 * requested PID to the request through start time, executable path, assembly name and version. It
 * returns an open Process that the caller must dispose, and disposes it itself on any failure.
 * FindBlockers scans a fixed name list and returns a sorted snapshot of BlockingProcess values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using SoldaTor.Deployment;
using SoldaTor.Update.Contracts;
using SoldaTor.UpdateHost.Infrastructure;

namespace SoldaTor.UpdateHost.Services
{
    /// <summary>
    /// An immutable record for one blocking process. ToString gives "name.exe (PID n)", adding " -
    /// title" only when the title is not blank.
    /// </summary>
    internal sealed class BlockingProcess
    {
        public BlockingProcess(string name, int id, string title)
        {
            Name = name;
            Id = id;
            Title = title;
        }

        public string Name { get; }
        public int Id { get; }
        public string Title { get; }
        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Title)
                ? Name + ".exe (PID " + Id + ")"
                : Name + ".exe (PID " + Id + ") - " + Title;
        }
    }

    internal sealed class ProcessInspector : IProcessInspector
    {
        /// <summary>
        /// Names are given without ".exe", the form Process.GetProcessesByName matches against.
        /// </summary>
        private static readonly string[] BlockingProcessNames =
        {
            "SoldaTor.Client",
            "acad",
            "zwcad"
        };

        public Process OpenAndValidateClient(UpdateApplyRequest request)
        {
            // The file is checked first, so a missing install fails before any process lookup.
            if (!File.Exists(request.ClientExecutablePath))
            {
                throw new UpdateValidationException("The installed client executable does not exist.");
            }

            Process process;
            try
            {
                // GetProcessById throws ArgumentException when no running process has this id;
                // that is reported as a validation error.
                process = Process.GetProcessById(request.ClientProcessId);
            }
            catch (ArgumentException)
            {
                throw new UpdateValidationException("The requesting client process is no longer running.");
            }

            try
            {
                // Start times are compared as UTC ticks with the value sent in the request. Any
                // difference means the PID now belongs to another process.
                DateTime actualStart = process.StartTime;
                actualStart = actualStart.ToUniversalTime();
                ValidateClientProcessStartTime(actualStart.Ticks, request.ClientProcessStartTimeUtcTicks);

                string actualPath = process.MainModule?.FileName;
                if (actualPath == null)
                {
                    throw new UpdateValidationException("The requesting client executable could not be identified.");
                }
                // Both paths are normalized with GetFullPath and compared ignoring case, as
                // Windows paths are.
                if (!string.Equals(Path.GetFullPath(actualPath), Path.GetFullPath(request.ClientExecutablePath),
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new UpdateValidationException("The requesting process is not the installed LightningCAD client.");
                }

                ValidateClientAssemblyVersion(actualPath, request.SourceVersion);
                return process;
            }
            catch
            {
                // The Process is disposed on every failure, including exceptions outside
                // validation, so only a fully validated handle leaves this method.
                process.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Ticks are 100 ns units, and even one tick of difference is rejected.
        /// </summary>
        internal static void ValidateClientProcessStartTime(long actualStartTicks, long requestedStartTicks)
        {
            if (actualStartTicks != requestedStartTicks)
            {
                throw new UpdateValidationException(
                    "The requesting client PID has been reused by another process.");
            }
        }

        private static void ValidateClientAssemblyVersion(string executablePath, string sourceVersion)
        {
            try
            {
                AssemblyName identity = ClientAssemblyIdentity.Read(executablePath);
                if (!string.Equals(identity.Name, "SoldaTor.Client", StringComparison.Ordinal))
                {
                    throw new UpdateValidationException("The requesting executable is not the SoldaTor.Client assembly.");
                }
                Version version = identity.Version;
                // Version reports -1 for an undefined component, so a two-part version such as 2.4
                // is rejected here.
                if (version == null || version.Major < 0 || version.Minor < 0 || version.Build < 0)
                {
                    throw new UpdateValidationException("The installed client assembly version is invalid.");
                }
                string assemblyVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}",
                    version.Major, version.Minor, version.Build);
                if (!string.Equals(assemblyVersion, sourceVersion, StringComparison.Ordinal))
                {
                    throw new UpdateValidationException("The requesting client assembly version (" +
                        assemblyVersion + ") does not match the update request (" + sourceVersion + ").");
                }
            }
            catch (UpdateValidationException)
            {
                throw;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is BadImageFormatException)
            {
                throw new UpdateValidationException("The installed client assembly identity could not be read.", ex);
            }
        }

        /// <summary>
        /// Returns true if the process already exited, exits within the timeout, or throws
        /// InvalidOperationException. Returns false on timeout. A negative timeout is clamped to 0,
        /// which just checks once.
        /// </summary>
        public Task<bool> WaitForExitAsync(Process process, TimeSpan timeout)
        {
            return Task.Run(() =>
            {
                try
                {
                    return process.HasExited || process.WaitForExit(Math.Max(0, (int)timeout.TotalMilliseconds));
                }
                catch (InvalidOperationException)
                {
                    return true;
                }
            });
        }

        /// <summary>
        /// Each Process object is disposed after reading. One that exits mid-read throws
        /// InvalidOperationException and is skipped. Sorting by name ignoring case, then by PID,
        /// gives a stable order.
        /// </summary>
        public IReadOnlyList<BlockingProcess> FindBlockers()
        {
            List<BlockingProcess> blockers = new List<BlockingProcess>();
            foreach (string name in BlockingProcessNames)
            {
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        try
                        {
                            blockers.Add(new BlockingProcess(process.ProcessName, process.Id, process.MainWindowTitle));
                        }
                        catch (InvalidOperationException) { }
                    }
                }
            }
            return blockers.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id)
                .ToList();
        }

        /// <summary>
        /// Starts the executable through the shell, with its own folder as the working directory.
        /// Win32 and invalid-operation failures return false with the message. Other exceptions
        /// propagate.
        /// </summary>
        public bool TryStartClient(string executablePath, out string error)
        {
            try
            {
                if (!File.Exists(executablePath))
                {
                    error = "The client executable no longer exists.";
                    return false;
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
                    UseShellExecute = true
                });
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
