/*
 * Adds a fallback for assembly loading: when normal probing fails, the requested assembly is
 * looked for in a Runtime/net48 folder one level above the client's directory, with
 * culture-specific assemblies in a culture subfolder. A module initializer registers the handler
 * once. The handler builds the path, checks that the file exists and that its name, version and
 * public key token fit the request, then loads it. Any failure returns null, so the runtime
 * reports the assembly as unresolved.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SoldaTor.Client;

internal static class ClientAssemblyResolver
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Guarded by SyncRoot so that concurrent Register calls attach the handler only once.
    /// </summary>
    private static bool registered;

    internal static void Register()
    {
        lock (SyncRoot) {
            if (registered) {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromSharedRuntime;
            registered = true;
        }
    }

    private static Assembly? ResolveFromSharedRuntime(object? sender, ResolveEventArgs args)
    {
        try {
            var requestedName = new AssemblyName(args.Name);
            var location = Path.GetDirectoryName(typeof(ClientAssemblyResolver).Assembly.Location);
            if (location == null) {
                return null;
            }

            var assemblyPath = GetRuntimeAssemblyPath(location, requestedName);
            // Reading the candidate's name before loading stops a file with a different name,
            // version or token from being returned for this request.
            if (!File.Exists(assemblyPath) || !RuntimeAssemblyMatchesRequest(assemblyPath, requestedName)) {
                return null;
            }

            return Assembly.LoadFrom(assemblyPath);
        }
        catch {
            return null;
        }
    }

    private static string GetRuntimeAssemblyPath(string assemblyLocation, AssemblyName requestedName)
    {
        var fileName = requestedName.Name + ".dll";
        // A culture of "neutral" or blank uses the root folder. For example, culture "de" for Foo
        // gives ../Runtime/net48/de/Foo.dll.
        if (!string.Equals(requestedName.CultureName, "neutral", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(requestedName.CultureName)) {
            return Path.GetFullPath(Path.Combine(assemblyLocation, "..", "Runtime", "net48", requestedName.CultureName, fileName));
        }

        return Path.GetFullPath(Path.Combine(assemblyLocation, "..", "Runtime", "net48", fileName));
    }

    private static bool RuntimeAssemblyMatchesRequest(string assemblyPath, AssemblyName requestedName)
    {
        var candidateName = AssemblyName.GetAssemblyName(assemblyPath);
        if (!string.Equals(candidateName.Name, requestedName.Name, StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        // A request without a version accepts any version; otherwise the versions must be exactly
        // equal.
        if (requestedName.Version != null && candidateName.Version != requestedName.Version) {
            return false;
        }

        if (!PublicKeyTokensMatch(candidateName.GetPublicKeyToken(), requestedName.GetPublicKeyToken())) {
            return false;
        }

        return true;
    }

    private static bool PublicKeyTokensMatch(byte[]? candidateToken, byte[]? requestedToken)
    {
        // A missing or empty requested token accepts any candidate, signed or not.
        if (requestedToken == null || requestedToken.Length == 0) {
            return true;
        }

        if (candidateToken == null || candidateToken.Length != requestedToken.Length) {
            return false;
        }

        for (var i = 0; i < requestedToken.Length; i++) {
            if (candidateToken[i] != requestedToken[i]) {
                return false;
            }
        }

        return true;
    }
}

internal static class ModuleInit
{
    /// <summary>
    /// The runtime runs this when the module first loads, before any other code in it.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        ClientAssemblyResolver.Register();
    }
}
