/*
 * Captures host failures as JSON crash reports on disk. Record builds a FailureReport from the
 * exception, the current FailureContext and process facts. It tries the configured workspace first
 * and then a temp recovery folder, writing a .partial file that is renamed only after a flushed
 * write. The outcome is stamped into the exception's Data, cached per exception so repeat calls
 * reuse it, and kept as LastResult. The constructor routes AppDomain unhandled exceptions through
 * Record until Dispose unhooks them, while Configure and Update swap workspace and context through
 * volatile writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Reflection;
using System.Text.Json.Serialization;
namespace DwgPreview.AlbeDor;
/// <summary>
/// Path stays null when no root accepted the report; WriteErrors holds every failure collected
/// along the way, including failures from roots tried before one that succeeded.
/// </summary>
internal sealed record FailureWriteResult(string? Path, string[] WriteErrors, bool Terminating)
{
    /// <summary>
    /// One-line summary for console output: the joined write errors when nothing was written,
    /// otherwise the report path.
    /// </summary>
    internal string Message => Path is null
        ? "诊断报告写入失败：" + string.Join("; ", WriteErrors)
        : "诊断报告：" + Path;
}

internal sealed class HostFailureDiagnostics : IDisposable
{
    /// <summary>
    /// The DataMember names set the JSON keys, so renaming C# members leaves the file format
    /// unchanged.
    /// </summary>
    [DataContract]
    sealed class FailureReport
    {
        [DataMember(Name = "schema")] public string Schema { get; set; } = "dwg-preview.failure.v1";
        [DataMember(Name = "host")] public string Host { get; set; } = "";
        [DataMember(Name = "operation")] public string Operation { get; set; } = "";
        [DataMember(Name = "terminating")] public bool Terminating;
        [DataMember(Name = "captured_utc")] public string CapturedUtc { get; set; } = "";
        [DataMember(Name = "context")] public FailureContext Context { get; set; } = new FailureContext(null, null, null, null, null, null, null, null, null, null);
        [DataMember(Name = "process_id")] public int ProcessId;
        [DataMember(Name = "thread_id")] public int ThreadId;
        [DataMember(Name = "apartment")] public string Apartment { get; set; } = "";
        [DataMember(Name = "dotnet_version")] public string DotnetVersion { get; set; } = "";
        [DataMember(Name = "os")] public string Os { get; set; } = "";
        [DataMember(Name = "architecture")] public string Architecture { get; set; } = "";
        /// <summary>
        /// Null when there is no entry assembly or it carries no informational version attribute.
        /// </summary>
        [DataMember(Name = "host_version")] public string? HostVersion;
        [DataMember(Name = "application_directory")] public string ApplicationDirectory { get; set; } = "";
        [DataMember(Name = "exception_type")] public string ExceptionType { get; set; } = "";
        [DataMember(Name = "exception")] public string Exception { get; set; } = "";
        /// <summary>
        /// Written as a plain JSON object because Record creates the serializer with
        /// UseSimpleDictionaryFormat.
        /// </summary>
        [DataMember(Name = "secondary")] public Dictionary<string, string> Secondary { get; set; } = new();
        [DataMember(Name = "loaded_assemblies")] public string[] Assemblies { get; set; } = Array.Empty<string>();
        [DataMember(Name = "write_failures")] public string[] WriteFailures { get; set; } = Array.Empty<string>();
    }

    private readonly string host;
    private string workspace;
    /// <summary>
    /// Used until Configure or Update replaces it; Record reads it with Volatile.Read and does not
    /// take the gate for it.
    /// </summary>
    private FailureContext context = new FailureContext(null, null, null, null, null, null, "startup", null, null, null);
    /// <summary>
    /// Keyed weakly on the exception object, so cached results do not keep exceptions alive, yet
    /// the same exception maps to its earlier result.
    /// </summary>
    private readonly ConditionalWeakTable<Exception, FailureWriteResult> recorded = new();
    /// <summary>
    /// Serializes Record calls so concurrent failures never interleave cache checks, writes and
    /// cache updates.
    /// </summary>
    private readonly object gate = new();
    private bool disposed;
    internal FailureWriteResult? LastResult { get; private set; }
    /// <summary>
    /// Subscribing makes the AppDomain event hold this instance until Dispose unsubscribes.
    /// </summary>
    internal HostFailureDiagnostics(string host, string workspace)
    {
        this.host = host;
        this.workspace = workspace;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
    }
    internal void Configure(string workspace, FailureContext context)
    {
        // Published with Volatile.Write so a Record running on another thread sees the new root on
        // its next attempt.
        Volatile.Write(ref this.workspace, workspace);
        Update(context);
    }
    internal void Update(FailureContext value)
    {
        Volatile.Write(ref context, value);
    }
    internal FailureWriteResult Record(Exception error, string operation, bool terminating = false)
    {
        lock (gate)
        {
            // A cached result is reused unless this call is terminating and the cached one was
            // not; for example, a failure first recorded as non-terminating and then raised by the
            // domain handler with IsTerminating true is written again, so a terminating report
            // exists.
            if (recorded.TryGetValue(error, out var existing)
                && (!terminating || existing.Terminating))
                return existing;
            var writeFailures = new List<string>();
            FailureWriteResult result;
            try
            {
                // A context that FailureContext.From gets from the exception takes precedence; the
                // host-wide context is used only when that yields null.
                var current = FailureContext.From(error) ?? Volatile.Read(ref context);
                var report = new FailureReport
                {
                    Host = host,
                    Operation = operation,
                    Terminating = terminating,
                    Context = current,
                    CapturedUtc = DateTime.UtcNow.ToString("O"),
                    ProcessId = PreviewCompatibility.ProcessId,
                    ThreadId = Environment.CurrentManagedThreadId,
                    Apartment = Thread.CurrentThread.GetApartmentState().ToString(),
                    DotnetVersion = Environment.Version.ToString(),
                    Os = RuntimeInformation.OSDescription,
                    Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                    HostVersion = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
                    ApplicationDirectory = AppContext.BaseDirectory,
                    ExceptionType = error.GetType().FullName ?? error.GetType().Name,
                    Exception = Describe(error),
                    Secondary = Secondary(error),
                    Assemblies = LoadedAssemblies()
                };
                string? written = null;
                // Roots are tried in order, workspace first, and the loop stops at the first
                // successful write; Distinct drops the temp root when the workspace already names
                // it, ignoring case.
                foreach (var root in new[]
                {
                    Volatile.Read(ref workspace),
                    Path.Combine(Path.GetTempPath(), "DwgPreview", "Recovery")
                }.Distinct(StringComparer.OrdinalIgnoreCase))
                    try
                    {
                        // A millisecond timestamp plus a GUID gives each report its own folder, so
                        // repeated or concurrent failures do not collide.
                        var directory = Path.Combine(
                            Path.GetFullPath(root), "Failures",
                            DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(directory);
                        var destination = Path.Combine(directory, "CrashDump.json");
                        // Refreshed before each attempt so a report landing in the fallback root
                        // lists why the workspace root failed.
                        report.WriteFailures = writeFailures.ToArray();
                        var temporaryPath = Path.Combine(directory, "CrashDump.partial");
                        // CreateNew and FileShare.None give exclusive access, and Flush(true)
                        // pushes the bytes to disk before the move, so CrashDump.json appears only
                        // complete.
                        using (var stream = new FileStream(temporaryPath, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None))
                        {
                            new DataContractJsonSerializer(typeof(FailureReport),
                                new DataContractJsonSerializerSettings
                                {
                                    UseSimpleDictionaryFormat = true
                                }).WriteObject(
                                stream, report);
                            stream.Flush(true);
                        }
                        File.Move(temporaryPath, destination);
                        written = destination;
                        break;
                    }
                    catch (Exception directoryError)
                    {
                        // A failed root is noted and the next root tried.
                        writeFailures.Add(root + ": " + Describe(directoryError));
                    }
                result = new FailureWriteResult(written, writeFailures.ToArray(), terminating);
            }
            catch (Exception writeError)
            {
                writeFailures.Add(Describe(writeError));
                result = new FailureWriteResult(null, writeFailures.ToArray(), terminating);
            }
            try
            {
                // Data can refuse writes, so stamping the outcome onto the exception is
                // best-effort and never overrides the result.
                if (result.Path is not null) error.Data["DwgPreview.FailureReport"] = result.Path;
                if (result.WriteErrors.Length != 0) error.Data["DwgPreview.DiagnosticsWriteErrors"]
                    = string.Join("\n", result.WriteErrors);
            }
            catch (Exception) { }
            // ConditionalWeakTable.Add throws on an existing key, so a cached non-terminating
            // entry is removed before the new result is stored.
            recorded.Remove(error);
            recorded.Add(error, result);
            return LastResult = result;
        }
    }
    void OnUnhandled(object? sender, UnhandledExceptionEventArgs args)
    {
        // Non-Exception throw objects are wrapped so they are still recorded, naming their type.
        var error = args.ExceptionObject as Exception
            ?? new InvalidOperationException("Unhandled object: " + args.ExceptionObject?.GetType().FullName);
        var result = Record(error, "domain_unhandled", args.IsTerminating);
        // Stderr may be unusable while the process is going down; a failed write is ignored.
        try { Console.Error.WriteLine(result.Message); }
        catch (Exception) { }
    }
    /// <summary>
    /// Runs cleanup and, if it throws, records the cleanup failure on primary under name, so the
    /// primary exception is neither replaced nor lost.
    /// </summary>
    internal static void PreserveSecondary(Exception primary, string name, Action cleanup)
    {
        try { cleanup(); }
        catch (Exception cleanupError)
        {
            try { primary.Data[name] = Describe(cleanupError); }
            catch (Exception) { }
        }
    }
    static string Describe(Exception error)
    {
        // ToString can throw from overridden members; the type name is the fallback.
        try { return error.ToString(); }
        catch (Exception) { return error.GetType().FullName ?? "Exception"; }
    }
    /// <summary>
    /// Copies only string-keyed Data entries whose key starts with DwgPreview. or is one of the
    /// listed names; string values are copied, Exception values described, and any other value
    /// skipped.
    /// </summary>
    static Dictionary<string, string> Secondary(Exception error)
    {
        var result = new Dictionary<string, string>();
        try
        {
            foreach (DictionaryEntry entry in error.Data)
            {
                if (entry.Key is not string key) continue;
                if (!key.StartsWith("DwgPreview.", StringComparison.Ordinal)
                    && key is not ("cleanup" or "diagnostics_write" or "working_directory_restore"
                        or "input_audit" or "PreviewCleanupError" or "HostCleanupError"
                        or "HostControlCleanupError"))
                    continue;
                if (entry.Value is string s) result[key] = s;
                else if (entry.Value is Exception nested) result[key] = Describe(nested);
            }
        }
        catch (Exception readError)
        {
            // An enumeration failure lands under its own key instead of aborting the report.
            result["DwgPreview.data_read_failed"] = Describe(readError);
        }
        return result;
    }
    /// <summary>
    /// Lists assemblies whose simple name starts with one of the prefixes, as name, version and
    /// file location (or "dynamic"), sorted ordinally for a stable order.
    /// </summary>
    static string[] LoadedAssemblies() => AppDomain.CurrentDomain.GetAssemblies()
        .Where(assembly => new[] { "DwgPreview", "AlbeDor", "ThreeJs4Net", "TD_Mgd", "OpenTK", "ACadSharp", "System.Text.Json" }
            .Any(prefix => assembly.GetName().Name?.StartsWith(prefix, StringComparison.Ordinal) ?? false))
        .Select(assembly => assembly.GetName().Name + " " + assembly.GetName().Version + " "
            + (assembly.IsDynamic ? "dynamic" : assembly.Location))
        .Order(StringComparer.Ordinal).ToArray();
    public void Dispose()
    {
        // Repeated Dispose calls only unhook the handler once.
        if (disposed) return;
        disposed = true;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandled;
    }
}
