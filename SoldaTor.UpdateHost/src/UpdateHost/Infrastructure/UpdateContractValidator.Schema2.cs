/*
 * Checks the inputs the update host receives before it acts on them: the path of the request file,
 * the request itself, the release descriptor it names, and each package's install manifest.
 * ValidateRequestPath pins the request file under the per-user updates root, and ValidateRequest
 * ties the parsed request to the directory it sits in and rewrites its ID and paths to canonical
 * form. GetInstallationRoot derives the install root from the client path that ValidateRequest
 * accepted. ValidateReleaseDescriptor and ValidateInstallManifest check download URLs, versions,
 * sizes and hashes, and ResolveManifestPath maps each manifest entry to a file inside the
 * installation root. Rejections are reported by throwing UpdateValidationException with a message
 * naming the bad field.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SoldaTor.Update.Contracts;

namespace SoldaTor.UpdateHost.Infrastructure;

internal static class UpdateContractValidator
{
    /// <summary>
    /// Together with ClientExecutableName this fixes the client layout &lt;installation
    /// root&gt;\Client\SoldaTor.Client.exe that ValidateRequest enforces and GetInstallationRoot
    /// walks back from; both names are compared ignoring case.
    /// </summary>
    private const string ClientDirectoryName = "Client";
    private const string ClientExecutableName = "SoldaTor.Client.exe";
    /// <summary>
    /// Host that the first, automatic package source URL must use; the expected path comes from
    /// UpdateSourcePolicy.
    /// </summary>
    private const string CloudflareHost = "packages-cdn.example";
    /// <summary>
    /// Host for the second, manual package source and for the changelog and install manifest URLs.
    /// </summary>
    private const string OssHost = "packages-bucket.example";

    /// <summary>
    /// Recomputed on each access: the local application data folder plus SoldaTor\Updates, with
    /// trailing separators removed so the prefixes built by IsChildPath and Path.Combine stay
    /// consistent.
    /// </summary>
    public static string UpdatesRoot => NormalizeDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SoldaTor",
        "Updates"));

    /// <summary>
    /// Returns the full path of an existing request.json at any depth below UpdatesRoot; the root
    /// itself and any other file name are rejected. Relative input is refused before GetFullPath,
    /// so the result never depends on the current directory.
    /// </summary>
    public static string ValidateRequestPath(string requestPath)
    {
        if (string.IsNullOrWhiteSpace(requestPath) || !Path.IsPathRooted(requestPath))
        {
            throw new UpdateValidationException("The request path must be absolute.");
        }

        // Resolves . and .. segments before the containment check, so a path like
        // <root>\..\other\request.json is judged by where it really points.
        var fullPath = Path.GetFullPath(requestPath);
        if (!IsChildPath(fullPath, UpdatesRoot) ||
            !string.Equals(Path.GetFileName(fullPath), "request.json", StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateValidationException("The request must be named request.json under the managed update directory.");
        }

        if (!File.Exists(fullPath))
        {
            throw new UpdateValidationException("The update request file does not exist.");
        }

        return fullPath;
    }

    /// <summary>
    /// Checks a deserialized request against the file it came from and returns its operation
    /// directory, UpdatesRoot\&lt;operation ID&gt;. On success it also rewrites OperationId,
    /// ReleaseDescriptorPath and ClientExecutablePath to canonical forms, so later code reads
    /// normalized values from the same object.
    /// </summary>
    public static string ValidateRequest(UpdateApplyRequest request, string requestPath)
    {
        RequireSchema(request.SchemaVersion, 1, "update request");
        if (!Guid.TryParse(request.OperationId, out var operationGuid))
        {
            throw new UpdateValidationException("The operation ID is not a GUID.");
        }

        // Canonical form is 32 lowercase hex digits without hyphens, so a braced or hyphenated
        // GUID in the request maps to the same directory name.
        var operationId = operationGuid.ToString("N");
        var operationDirectory = NormalizeDirectory(Path.Combine(UpdatesRoot, operationId));
        var requestDirectory = NormalizeDirectory(Path.GetDirectoryName(requestPath) ??
            throw new UpdateValidationException("The request has no parent directory."));
        // The request file must sit directly in its own operation directory (ignoring case), not
        // deeper and not in another operation's folder.
        if (!PathsEqual(operationDirectory, requestDirectory))
        {
            throw new UpdateValidationException("The request directory does not match its operation ID.");
        }

        RequireThreePartVersion(request.SourceVersion, "source version");
        RequireSha256(request.ReleaseDescriptorSha256, "release descriptor SHA-256");
        // Both the process ID and its start time must be positive; zero or a negative value in
        // either rejects the request.
        if (request.ClientProcessId <= 0 || request.ClientProcessStartTimeUtcTicks <= 0)
        {
            throw new UpdateValidationException("The client process identity is invalid.");
        }

        // The descriptor may lie at any depth below the operation directory but not outside it;
        // existence is checked separately.
        var releasePath = RequireOperationFile(request.ReleaseDescriptorPath, operationDirectory, "release descriptor");
        if (!File.Exists(releasePath))
        {
            throw new UpdateValidationException("The local release descriptor does not exist.");
        }

        if (string.IsNullOrWhiteSpace(request.ClientExecutablePath) || !Path.IsPathRooted(request.ClientExecutablePath))
        {
            throw new UpdateValidationException("The client executable path must be absolute.");
        }

        var clientPath = Path.GetFullPath(request.ClientExecutablePath);
        var clientDirectory = Path.GetDirectoryName(clientPath);
        // The directory above Client must exist so GetInstallationRoot can later take two parents.
        // Example: C:\Apps\SoldaTor\Client\SoldaTor.Client.exe gives clientDirectory
        // C:\Apps\SoldaTor\Client and installationParent C:\Apps\SoldaTor.
        var installationParent = string.IsNullOrWhiteSpace(clientDirectory) ? null : Path.GetDirectoryName(clientDirectory);
        if (!string.Equals(Path.GetFileName(clientPath), ClientExecutableName, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(clientDirectory) ||
            !string.Equals(Path.GetFileName(clientDirectory), ClientDirectoryName, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(installationParent))
        {
            throw new UpdateValidationException("The client executable path must have the form <installation root>\\Client\\SoldaTor.Client.exe.");
        }

        // The expected name is built from the canonical N-form ID, and the comparison is
        // case-sensitive.
        var expectedReadyEventName = UpdateContractConstants.BuildReadyEventName(operationId);
        if (!string.Equals(request.ReadyEventName, expectedReadyEventName, StringComparison.Ordinal))
        {
            throw new UpdateValidationException("The ready event name is invalid.");
        }

        // Only these two exact, case-sensitive values pass; null or any other spelling fails.
        if (!string.Equals(request.RestartPolicy, "restart-on-success", StringComparison.Ordinal) &&
            !string.Equals(request.RestartPolicy, "do-not-restart", StringComparison.Ordinal))
        {
            throw new UpdateValidationException("The restart policy is invalid.");
        }

        // Written back only after every check above has passed, so a rejected request is left
        // unchanged.
        request.OperationId = operationId;
        request.ReleaseDescriptorPath = releasePath;
        request.ClientExecutablePath = clientPath;
        return operationDirectory;
    }

    /// <summary>
    /// Accepts only schema 2 descriptors whose target version is strictly newer than sourceVersion
    /// and whose packages are any number of delta-v1 entries plus exactly one msi entry.
    /// </summary>
    public static void ValidateReleaseDescriptor(UpdateReleaseDescriptor descriptor, string sourceVersion)
    {
        if (descriptor.SchemaVersion != 2)
        {
            throw new UpdateValidationException(
                $"Unsupported release descriptor schema version: {descriptor.SchemaVersion}.");
        }

        if (!UpdateContractConstants.IsSupportedChannel(descriptor.Channel))
        {
            throw new UpdateValidationException("The update channel is not supported by this host.");
        }

        var targetVersion = RequireThreePartVersion(descriptor.Version, "target version");
        var currentVersion = RequireThreePartVersion(sourceVersion, "source version");
        // Compared as Version values, so 1.10.0 counts as newer than 1.9.9 although it sorts lower
        // as text; an equal version is rejected.
        if (targetVersion <= currentVersion)
        {
            throw new UpdateValidationException("The target version must be newer than the running client.");
        }

        // The parsed time is discarded; only whether it parses matters. A value without an offset
        // is read as UTC.
        if (!DateTimeOffset.TryParse(
                descriptor.PublishedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out _))
        {
            throw new UpdateValidationException("The release publication time is invalid.");
        }

        // The changelog must be an HTTPS URL on OssHost at the path UpdateSourcePolicy gives for
        // this channel and the URL's own file name.
        var changelogUri = RequireHttpsUri(descriptor.ChangelogUrl, "changelog URL");
        var changelogFileName = GetSimpleUriFileName(changelogUri, "changelog URL");
        RequireCanonicalOssAssetUri(changelogUri, descriptor.Channel, changelogFileName, "changelog URL");
        if (descriptor.Packages is null || descriptor.Packages.Count == 0)
        {
            throw new UpdateValidationException("The release descriptor contains no packages.");
        }

        // Counts msi entries so delta packages are accepted freely but one full package is
        // required at the end. Example: [msi, delta-v1] passes, while [delta-v1] ends at 0 and
        // [msi, msi] at 2, both rejected.
        var fullPackageCount = 0;
        foreach (var package in descriptor.Packages)
        {
            if (package is null)
            {
                throw new UpdateValidationException("The release descriptor contains an empty package.");
            }

            if (string.IsNullOrWhiteSpace(package.Kind))
            {
                throw new UpdateValidationException("An update package kind is missing.");
            }

            // Kinds are case-sensitive, so MSI or Delta-v1 fall through to the unsupported-kind
            // error.
            if (string.Equals(package.Kind, "msi", StringComparison.Ordinal))
            {
                fullPackageCount++;
            }
            else if (string.Equals(package.Kind, "delta-v1", StringComparison.Ordinal))
            {
                // A delta package must name the version it applies to; a missing FromVersion
                // becomes an empty string and fails the three-part check.
                RequireThreePartVersion(package.FromVersion ?? string.Empty, "delta source version");
            }
            else
            {
                throw new UpdateValidationException($"The package kind '{package.Kind}' is not supported by this host.");
            }

            if (package.Size <= 0)
            {
                throw new UpdateValidationException($"Package '{package.Kind}' has an invalid size.");
            }

            // Sources are checked before the manifest URL, so a source error is reported first.
            ValidateV2Sources(descriptor, package);

            var manifestUri = RequireHttpsUri(package.InstallManifestUrl, $"{package.Kind} manifest URL");
            var manifestFileName = GetSimpleUriFileName(manifestUri, $"{package.Kind} manifest URL");
            if (!string.Equals(Path.GetExtension(manifestFileName), ".json", StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateValidationException($"The {package.Kind} manifest URL must end in a .json file name.");
            }

            RequireCanonicalOssAssetUri(manifestUri, descriptor.Channel, manifestFileName, $"{package.Kind} manifest URL");
            RequireSha256(package.Sha256, $"{package.Kind} package SHA-256");
            RequireSha256(package.InstallManifestSha256, $"{package.Kind} manifest SHA-256");
        }

        if (fullPackageCount != 1)
        {
            throw new UpdateValidationException("The release must include exactly one full MSI fallback package.");
        }
    }

    /// <summary>
    /// Checks an install manifest against its release and package descriptor and maps every listed
    /// file under installationRoot through ResolveManifestPath, rejecting duplicates, negative
    /// sizes, bad hashes and unsorted lists.
    /// </summary>
    public static void ValidateInstallManifest(
        InstallManifest manifest,
        UpdateReleaseDescriptor release,
        UpdatePackageDescriptor package,
        string installationRoot)
    {
        RequireSchema(manifest.SchemaVersion, 1, "install manifest");
        // Plain string equality, so 1.4.0 and 1.4.00 do not match even though they parse to the
        // same version.
        if (!string.Equals(manifest.ProductVersion, release.Version, StringComparison.Ordinal))
        {
            throw new UpdateValidationException("The install manifest product version does not match the release.");
        }

        if (manifest.Package is null)
        {
            throw new UpdateValidationException("The install manifest package metadata is missing.");
        }

        // The MSI name is taken from the package's first source URL, and the manifest's name must
        // equal it ignoring case.
        var expectedMsiName = GetPackageFileName(package);
        if (!IsSimpleFileName(manifest.Package.FileName) ||
            !string.Equals(Path.GetExtension(manifest.Package.FileName), ".msi", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(manifest.Package.FileName, expectedMsiName, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateValidationException("The install manifest MSI file name is invalid.");
        }

        // The MSI size must be identical and the hashes equal as HashUtility compares them.
        if (manifest.Package.Size != package.Size ||
            !HashUtility.EqualsSha256(manifest.Package.Sha256, package.Sha256))
        {
            throw new UpdateValidationException("The install manifest MSI metadata does not match the release descriptor.");
        }

        RequireSha256(manifest.Package.Sha256, "manifest MSI SHA-256");
        if (manifest.Files is null || manifest.Files.Count == 0)
        {
            throw new UpdateValidationException("The install manifest contains no installed files.");
        }

        // Keys are resolved full paths compared ignoring case, so Client/A.dll and client/a.dll
        // count as the same file.
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? previousPath = null;
        foreach (var entry in manifest.Files)
        {
            if (entry is null)
            {
                throw new UpdateValidationException("The install manifest contains an empty file entry.");
            }

            var fullPath = ResolveManifestPath(entry.Path, installationRoot);
            if (!seen.Add(fullPath))
            {
                throw new UpdateValidationException("The install manifest contains a duplicate path: " + entry.Path);
            }

            // Zero-length files are allowed; only negative sizes fail.
            if (entry.Size < 0)
            {
                throw new UpdateValidationException("The install manifest contains a negative size: " + entry.Path);
            }

            RequireSha256(entry.Sha256, $"SHA-256 for '{entry.Path}'");
            // Order is checked on the raw relative paths ignoring case, each entry against the one
            // before it. Example: a/b.dll then A/c.dll passes, but b.dll then a.dll fails.
            if (previousPath is not null && StringComparer.OrdinalIgnoreCase.Compare(previousPath, entry.Path) > 0)
            {
                throw new UpdateValidationException("The install manifest file list is not sorted by path.");
            }

            previousPath = entry.Path;
        }
    }

    /// <summary>
    /// Expects a path ValidateRequest has accepted and returns the directory two levels above it,
    /// without trailing separators. Example: C:\Apps\SoldaTor\Client\SoldaTor.Client.exe gives
    /// C:\Apps\SoldaTor.
    /// </summary>
    public static string GetInstallationRoot(string validatedClientExecutablePath)
    {
        var clientDirectory = Path.GetDirectoryName(Path.GetFullPath(validatedClientExecutablePath))
            ?? throw new UpdateValidationException("The client executable has no parent directory.");
        return NormalizeDirectory(Path.GetDirectoryName(clientDirectory)
            ?? throw new UpdateValidationException("The client directory has no installation root."));
    }

    /// <summary>
    /// Turns a manifest entry written with forward slashes into a full path strictly inside
    /// installationRoot. Backslashes, a leading slash and rooted forms are refused up front.
    /// </summary>
    public static string ResolveManifestPath(string relativePath, string installationRoot)
    {
        if (string.IsNullOrWhiteSpace(relativePath) ||
            relativePath.IndexOf('\\') >= 0 ||
            relativePath.StartsWith("/", StringComparison.Ordinal) ||
            Path.IsPathRooted(relativePath))
        {
            throw new UpdateValidationException("Install manifest path is invalid: " + relativePath);
        }

        // Empty segments (from a//b or a trailing slash), . and .., and segments with characters
        // invalid in file names are each rejected, so no segment can step upward.
        var components = relativePath.Split('/');
        if (components.Any(component =>
                component.Length == 0 ||
                component is "." or ".." ||
                component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new UpdateValidationException("Install manifest path is invalid: " + relativePath);
        }

        var normalizedRoot = NormalizeDirectory(installationRoot);
        // Segments are rejoined with the platform separator. Example: Client/SoldaTor.Client.exe
        // under C:\Apps\SoldaTor becomes C:\Apps\SoldaTor\Client\SoldaTor.Client.exe.
        var fullPath = Path.GetFullPath(Path.Combine(
            normalizedRoot,
            string.Join(Path.DirectorySeparatorChar.ToString(), components)));
        // A final containment check on the resolved path, on top of the segment rules.
        if (!IsChildPath(fullPath, normalizedRoot))
        {
            throw new UpdateValidationException("Install manifest path escapes the installation directory: " + relativePath);
        }

        return fullPath;
    }

    /// <summary>
    /// Accepts only absolute https URLs with a host on the default port (an explicit :443 still
    /// counts as default, :8443 does not) and with no user info, query or fragment; null or
    /// relative input fails TryCreate.
    /// </summary>
    public static Uri RequireHttpsUri(string? value, string fieldName)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new UpdateValidationException($"The {fieldName} must be a canonical HTTPS URL without credentials, query or fragment.");
        }

        return uri;
    }

    public static Version RequireThreePartVersion(string? value, string fieldName)
    {
        var parts = (value ?? string.Empty).Split('.');
        if (parts.Length != 3 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor) ||
            !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var revision) ||
            major < 0 ||
            minor < 0 ||
            revision < 0)
        {
            throw new UpdateValidationException($"The {fieldName} must contain three non-negative numeric parts.");
        }

        return new Version(major, minor, revision);
    }

    /// <summary>
    /// Requires exactly two sources in fixed order: index 0 with Id "cloudflare" and Automatic set,
    /// index 1 with Id "oss" and Automatic clear. The raw URL strings must differ ignoring case,
    /// and both must carry the same file name at the canonical path for their host.
    /// </summary>
    private static void ValidateV2Sources(
        UpdateReleaseDescriptor descriptor,
        UpdatePackageDescriptor package)
    {
        if (package.Sources is null || package.Sources.Count != 2)
        {
            throw new UpdateValidationException("A v2 package must contain exactly Cloudflare and OSS sources.");
        }

        var cloudflareSource = package.Sources[0];
        var ossSource = package.Sources[1];
        if (cloudflareSource is null || ossSource is null)
        {
            throw new UpdateValidationException("A v2 package source entry cannot be empty.");
        }

        if (!string.Equals(
                cloudflareSource.Id,
                "cloudflare",
                StringComparison.Ordinal) ||
            !cloudflareSource.Automatic)
        {
            throw new UpdateValidationException("The first v2 package source must be automatic Cloudflare.");
        }

        if (!string.Equals(
                ossSource.Id,
                "oss",
                StringComparison.Ordinal) ||
            ossSource.Automatic)
        {
            throw new UpdateValidationException("The second v2 package source must be manual-only OSS.");
        }

        if (string.Equals(
                cloudflareSource.Url,
                ossSource.Url,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateValidationException("Cloudflare and OSS package sources must be distinct.");
        }

        var cloudflareUri = RequireHttpsUri(cloudflareSource.Url, "cloudflare package URL");
        var ossUri = RequireHttpsUri(ossSource.Url, "OSS package URL");
        var cloudflareFileName = GetSimpleUriFileName(cloudflareUri, "cloudflare package URL");
        var ossFileName = GetSimpleUriFileName(ossUri, "OSS package URL");
        if (!string.Equals(
                cloudflareFileName,
                ossFileName,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateValidationException(
                "Cloudflare and OSS package sources must use the same file name.");
        }

        // The first source's path also depends on the release version; the second's depends only
        // on channel and file name.
        RequireCanonicalCloudflarePackageUri(
            cloudflareUri,
            descriptor.Channel,
            descriptor.Version,
            cloudflareFileName);
        RequireCanonicalOssAssetUri(
            ossUri,
            descriptor.Channel,
            ossFileName,
            "OSS package URL");
    }

    /// <summary>
    /// Reads the file name from the first source URL, which ValidateV2Sources requires to be the
    /// automatic one, and demands a .msi extension. Missing sources become an empty URL that
    /// RequireHttpsUri rejects.
    /// </summary>
    public static string GetPackageFileName(UpdatePackageDescriptor package)
    {
        var rawUrl = package.Sources?.FirstOrDefault()?.Url ?? string.Empty;
        var fileName = GetSimpleUriFileName(RequireHttpsUri(rawUrl, "MSI package URL"), "MSI package URL");
        if (!string.Equals(Path.GetExtension(fileName), ".msi", StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateValidationException("The package URL must end in a simple .msi file name.");
        }

        return fileName;
    }

    private static string GetSimpleUriFileName(Uri uri, string fieldName)
    {
        // Takes the last segment of the URL path and percent-decodes it; a path ending in / yields
        // an empty name, and a decoded name containing a separator fails IsSimpleFileName.
        var fileName = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
        if (!IsSimpleFileName(fileName))
        {
            throw new UpdateValidationException($"The {fieldName} must end in a simple file name.");
        }

        return fileName;
    }

    /// <summary>
    /// Compares the URL with CloudflareHost and the path UpdateSourcePolicy builds from channel,
    /// version and file name; the error message spells out the expected URL.
    /// </summary>
    private static void RequireCanonicalCloudflarePackageUri(
        Uri uri,
        string channel,
        string version,
        string fileName)
    {
        var expectedPath = UpdateSourcePolicy.GetCloudflarePackagePath(channel, version, fileName);
        if (!UpdateSourcePolicy.MatchesCanonicalHttpsUri(
                uri,
                CloudflareHost,
                expectedPath))
        {
            throw new UpdateValidationException(
                "The Cloudflare package URL must use " +
                $"https://{CloudflareHost}{expectedPath}.");
        }
    }

    /// <summary>
    /// Same check against OssHost, with a path built from channel and file name only.
    /// </summary>
    private static void RequireCanonicalOssAssetUri(
        Uri uri,
        string channel,
        string fileName,
        string fieldName)
    {
        var expectedPath = UpdateSourcePolicy.GetOssAssetPath(channel, fileName);
        if (!UpdateSourcePolicy.MatchesCanonicalHttpsUri(
                uri,
                OssHost,
                expectedPath))
        {
            throw new UpdateValidationException(
                $"The {fieldName} must use https://{OssHost}{expectedPath}.");
        }
    }

    private static void RequireSchema(int schemaVersion, int expectedSchemaVersion, string documentName)
    {
        if (schemaVersion != expectedSchemaVersion)
        {
            throw new UpdateValidationException(
                $"Unsupported {documentName} schema version: {schemaVersion}.");
        }
    }

    private static void RequireSha256(string? value, string fieldName)
    {
        if (!HashUtility.IsSha256(value))
        {
            throw new UpdateValidationException($"The {fieldName} is not a valid SHA-256 value.");
        }
    }

    /// <summary>
    /// Returns the full path of an absolute path at any depth below operationDirectory; whether the
    /// file exists is left to the caller.
    /// </summary>
    private static string RequireOperationFile(string? value, string operationDirectory, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value))
        {
            throw new UpdateValidationException($"The {fieldName} path must be absolute.");
        }

        var fullPath = Path.GetFullPath(value);
        if (!IsChildPath(fullPath, operationDirectory))
        {
            throw new UpdateValidationException($"The {fieldName} must be stored inside the operation directory.");
        }

        return fullPath;
    }

    /// <summary>
    /// A simple name is non-blank, equals its own Path.GetFileName (so it has no directory part)
    /// and has no characters invalid in file names. Example: setup.msi passes, sub/setup.msi fails.
    /// </summary>
    private static bool IsSimpleFileName(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
            string.Equals(value, Path.GetFileName(value), StringComparison.Ordinal) &&
            value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>
    /// Full path with trailing separators trimmed, so C:\Updates\ and C:\Updates compare and prefix
    /// alike.
    /// </summary>
    private static string NormalizeDirectory(string path)
    {
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// True only for strict descendants, compared ignoring case. Appending a separator keeps a
    /// sibling like C:\Updates2 from matching C:\Updates, and a directory is never its own child.
    /// </summary>
    private static bool IsChildPath(string path, string directory)
    {
        var normalizedPath = Path.GetFullPath(path);
        var normalizedDirectory = NormalizeDirectory(directory);
        return normalizedPath.StartsWith(normalizedDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Equality of full paths ignoring case and a trailing separator; used to pin the request file
    /// to its operation directory.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }
}
