/*
 * Checks the update request file, the release descriptor and the install manifest before the host
 * acts on them, and throws UpdateValidationException at the first rule that fails.
 * ValidateRequestPath places request.json under the per-user updates root. ValidateRequest then
 * requires that file to sit directly in UpdatesRoot\<operation id>, rewrites the request's ID and
 * paths into normalized form, and returns that directory. ValidateReleaseDescriptor checks the
 * release against the source version. GetInstallationRoot derives the root from the validated
 * client path, and ValidateInstallManifest uses that root to resolve and confine every manifest
 * entry. Each containment test compares full paths case-insensitively by prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoldaTor.Update.Contracts;

namespace SoldaTor.UpdateHost.Infrastructure;

internal static class UpdateContractValidator
{
    /// <summary>
    /// The client is expected at &lt;installation root&gt;\Client\SoldaTor.Client.exe.
    /// ValidateRequest checks this shape and GetInstallationRoot relies on it.
    /// </summary>
    private const string ClientDirectoryName = "Client";
    private const string ClientExecutableName = "SoldaTor.Client.exe";

    /// <summary>
    /// Recomputed on every access as LocalApplicationData\SoldaTor\Updates, made full and stripped
    /// of any trailing separator.
    /// </summary>
    public static string UpdatesRoot => NormalizeDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaTor", "Updates"));

    /// <summary>
    /// Relative paths are rejected before GetFullPath, so they are never resolved against the
    /// current directory. The existence check comes last, after the name and location checks.
    /// </summary>
    public static string ValidateRequestPath(string requestPath)
    {
        if (string.IsNullOrWhiteSpace(requestPath) || !Path.IsPathRooted(requestPath))
            throw new UpdateValidationException("The request path must be absolute.");

        var fullPath = Path.GetFullPath(requestPath);
        // IsChildPath needs the root plus a separator as a prefix. UpdatesRoot itself and siblings
        // such as "...\Updates2\request.json" fail, while any depth below the root passes.
        if (!IsChildPath(fullPath, UpdatesRoot) ||
            !string.Equals(Path.GetFileName(fullPath), "request.json", StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateValidationException("The request must be named request.json under the managed update directory.");
        }

        if (!File.Exists(fullPath))
            throw new UpdateValidationException("The update request file does not exist.");

        return fullPath;
    }

    /// <summary>
    /// Mutates the request, but only after every check passes, so a rejected request is left
    /// unchanged. Example: OperationId "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}" becomes
    /// "3f2504e04f8911d39a0c0305e82c3301", and the request must lie in
    /// UpdatesRoot\3f2504e04f8911d39a0c0305e82c3301.
    /// </summary>
    public static string ValidateRequest(UpdateApplyRequest request, string requestPath)
    {
        RequireSchema(request.SchemaVersion, 1, "update request");
        if (!Guid.TryParse(request.OperationId, out var operationGuid))
            throw new UpdateValidationException("The operation ID is not a GUID.");

        // The "N" form is lowercase hex without hyphens or braces. The directory comparison and
        // the ready event name both use this one spelling, whatever form the request supplied.
        var operationId = operationGuid.ToString("N");
        var expectedOperationDirectory = NormalizeDirectory(Path.Combine(UpdatesRoot, operationId));
        // GetDirectoryName returns null for a root path, which is turned into a validation error
        // here.
        var operationDirectory = NormalizeDirectory(Path.GetDirectoryName(requestPath)
            ?? throw new UpdateValidationException("The request has no parent directory."));
        if (!PathsEqual(expectedOperationDirectory, operationDirectory))
            throw new UpdateValidationException("The request directory does not match its operation ID.");

        RequireThreePartVersion(request.SourceVersion, "source version");
        RequireSha256(request.ReleaseDescriptorSha256, "release descriptor SHA-256");
        // The process ID and start ticks are only required to be positive. No range or existence
        // check is made here.
        if (request.ClientProcessId <= 0 || request.ClientProcessStartTimeUtcTicks <= 0)
            throw new UpdateValidationException("The client process identity is invalid.");

        // The descriptor may sit at any depth below the operation directory. It must also exist,
        // unlike the client executable.
        var descriptorPath = RequireOperationFile(request.ReleaseDescriptorPath, expectedOperationDirectory, "release descriptor");
        if (!File.Exists(descriptorPath))
            throw new UpdateValidationException("The local release descriptor does not exist.");

        if (string.IsNullOrWhiteSpace(request.ClientExecutablePath) || !Path.IsPathRooted(request.ClientExecutablePath))
            throw new UpdateValidationException("The client executable path must be absolute.");
        var clientPath = Path.GetFullPath(request.ClientExecutablePath);
        var clientDirectory = Path.GetDirectoryName(clientPath);
        // Only the shape is checked here, not whether the file exists. For example,
        // "D:\Apps\Lt\Client\SoldaTor.Client.exe" yields the installation root "D:\Apps\Lt".
        if (!string.Equals(Path.GetFileName(clientPath), ClientExecutableName, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(clientDirectory) ||
            !string.Equals(Path.GetFileName(clientDirectory), ClientDirectoryName, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(Path.GetDirectoryName(clientDirectory)))
        {
            throw new UpdateValidationException("The client executable path must have the form <installation root>\\Client\\" + ClientExecutableName + ".");
        }

        // The comparison is ordinal, so the request's value must match the name built from the
        // normalized ID exactly, including case.
        var expectedReadyEvent = UpdateContractConstants.BuildReadyEventName(operationId);
        if (!string.Equals(request.ReadyEventName, expectedReadyEvent, StringComparison.Ordinal))
            throw new UpdateValidationException("The ready event name is invalid.");

        // Only these two exact, case-sensitive strings are accepted. A null policy fails both
        // comparisons.
        if (!string.Equals(request.RestartPolicy, "restart-on-success", StringComparison.Ordinal) &&
            !string.Equals(request.RestartPolicy, "do-not-restart", StringComparison.Ordinal))
        {
            throw new UpdateValidationException("The restart policy is invalid.");
        }

        // The normalized ID and full paths replace the caller's values, so later steps read
        // canonical forms from the request.
        request.OperationId = operationId;
        request.ReleaseDescriptorPath = descriptorPath;
        request.ClientExecutablePath = clientPath;
        return expectedOperationDirectory;
    }

    /// <summary>
    /// This descriptor schema is 3, while the request and manifest schemas are 1. Versions are
    /// compared as Version objects: source "1.9.0" against target "1.10.0" passes, although a
    /// string comparison would reject it. An equal or lower target is rejected.
    /// </summary>
    public static void ValidateReleaseDescriptor(UpdateReleaseDescriptor descriptor, string sourceVersion)
    {
        if (descriptor.SchemaVersion != 3)
            throw new UpdateValidationException($"Unsupported release descriptor schema version: {descriptor.SchemaVersion}.");
        if (!UpdateContractConstants.IsSupportedChannel(descriptor.Channel))
            throw new UpdateValidationException("The update channel is not supported by this host.");

        var targetVersion = RequireThreePartVersion(descriptor.Version, "target version");
        var currentVersion = RequireThreePartVersion(sourceVersion, "source version");
        if (targetVersion <= currentVersion)
            throw new UpdateValidationException("The target version must be newer than the running client.");

        // The parsed time is discarded; only parseability is enforced. A value without an offset
        // is read as UTC.
        if (!DateTimeOffset.TryParse(
            descriptor.PublishedAtUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out _))
        {
            throw new UpdateValidationException("The release publication time is invalid.");
        }

        // The changelog must be the asset named changelog.html for this channel and version on the
        // R2 host, as UpdateSourcePolicy decides.
        if (!UpdateSourcePolicy.MatchesReleaseAssetUri(
            descriptor.ChangelogUrl,
            UpdateSourcePolicy.R2Host,
            descriptor.Channel,
            descriptor.Version,
            "changelog.html"))
        {
            throw new UpdateValidationException("The changelog URL must match the R2 release channel and version.");
        }

        if (descriptor.Packages is null || descriptor.Packages.Count == 0)
            throw new UpdateValidationException("The release descriptor contains no packages.");

        // Kinds are matched ordinally, so "MSI" is an unsupported kind. Any number of delta-v1
        // packages may appear, but exactly one msi package is required after the loop.
        var fullPackageCount = 0;
        foreach (var package in descriptor.Packages)
        {
            if (package is null)
                throw new UpdateValidationException("The release descriptor contains an empty package.");
            if (string.IsNullOrWhiteSpace(package.Kind))
                throw new UpdateValidationException("An update package kind is missing.");

            if (string.Equals(package.Kind, "msi", StringComparison.Ordinal))
            {
                fullPackageCount++;
            }
            else if (string.Equals(package.Kind, "delta-v1", StringComparison.Ordinal))
            {
                // A missing FromVersion becomes an empty string, which has one part and is
                // rejected.
                RequireThreePartVersion(package.FromVersion ?? string.Empty, "delta source version");
            }
            else
            {
                throw new UpdateValidationException($"The package kind '{package.Kind}' is not supported by this host.");
            }

            // Every package kind must declare a positive size.
            if (package.Size <= 0)
                throw new UpdateValidationException($"Package '{package.Kind}' has an invalid size.");

            if (!UpdateSourcePolicy.MatchesPackageSources(
                package,
                descriptor.Channel,
                descriptor.Version))
            {
                throw new UpdateValidationException("The package must provide canonical automatic R2 and Worker URLs in that order.");
            }

            // Every package, delta ones included, must point to the same manifest asset, whose
            // name is built from the release version; for version 2.4.1 it ends in
            // "_v2.4.1.manifest.json".
            if (!UpdateSourcePolicy.MatchesReleaseAssetUri(
                package.InstallManifestUrl,
                UpdateSourcePolicy.R2Host,
                descriptor.Channel,
                descriptor.Version,
                $"LightningCAD_Installer_v{descriptor.Version}.manifest.json"))
            {
                throw new UpdateValidationException("The manifest URL must match the R2 release channel and version.");
            }

            RequireSha256(package.Sha256, $"{package.Kind} package SHA-256");
            RequireSha256(package.InstallManifestSha256, $"{package.Kind} manifest SHA-256");
        }

        // Zero msi packages or two of them both fail here.
        if (fullPackageCount != 1)
            throw new UpdateValidationException("The release must include exactly one full MSI fallback package.");
    }

    /// <summary>
    /// The product version is compared as an exact string, so "2.4.01" does not match "2.4.1".
    /// Manifest file sizes of zero are allowed; negative sizes are not.
    /// </summary>
    public static void ValidateInstallManifest(
        InstallManifest manifest,
        UpdateReleaseDescriptor release,
        UpdatePackageDescriptor package,
        string installationRoot)
    {
        RequireSchema(manifest.SchemaVersion, 1, "install manifest");
        if (!string.Equals(manifest.ProductVersion, release.Version, StringComparison.Ordinal))
            throw new UpdateValidationException("The install manifest product version does not match the release.");

        if (manifest.Package is null)
            throw new UpdateValidationException("The install manifest package metadata is missing.");
        // Derived from the package's first source URL, so that URL must end in a .msi file name
        // whatever the package kind.
        var expectedFileName = GetPackageFileName(package);
        if (!IsSimpleFileName(manifest.Package.FileName)
            || !string.Equals(Path.GetExtension(manifest.Package.FileName), ".msi", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(manifest.Package.FileName, expectedFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateValidationException("The install manifest MSI file name is invalid.");
        }
        if (manifest.Package.Size != package.Size || !HashUtility.EqualsSha256(manifest.Package.Sha256, package.Sha256))
            throw new UpdateValidationException("The install manifest MSI metadata does not match the release descriptor.");
        RequireSha256(manifest.Package.Sha256, "manifest MSI SHA-256");

        if (manifest.Files is null || manifest.Files.Count == 0)
            throw new UpdateValidationException("The install manifest contains no installed files.");

        // Duplicates are detected on the resolved full path, ignoring case, so "Client/A.dll" and
        // "client/a.dll" collide.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? previousPath = null;
        foreach (var file in manifest.Files)
        {
            if (file is null)
                throw new UpdateValidationException("The install manifest contains an empty file entry.");

            var resolvedPath = ResolveManifestPath(file.Path, installationRoot);
            if (!seenPaths.Add(resolvedPath))
                throw new UpdateValidationException("The install manifest contains a duplicate path: " + file.Path);
            if (file.Size < 0)
                throw new UpdateValidationException("The install manifest contains a negative size: " + file.Path);
            RequireSha256(file.Sha256, "SHA-256 for '" + file.Path + "'");

            // Ordering is checked on the raw manifest paths with ordinal case-insensitive
            // comparison, where '.' sorts before '/'. "Client.dat" must therefore precede
            // "Client/x.dll". Equal neighbours never reach this check because the duplicate test
            // fails first.
            if (previousPath is not null && StringComparer.OrdinalIgnoreCase.Compare(previousPath, file.Path) > 0)
                throw new UpdateValidationException("The install manifest file list is not sorted by path.");
            previousPath = file.Path;
        }
    }

    /// <summary>
    /// Returns the grandparent of the executable. A path directly under a drive, such as
    /// "C:\x.exe", has no grandparent and throws.
    /// </summary>
    public static string GetInstallationRoot(string validatedClientExecutablePath)
    {
        var clientDirectory = Path.GetDirectoryName(Path.GetFullPath(validatedClientExecutablePath))
            ?? throw new UpdateValidationException("The client executable has no parent directory.");
        return NormalizeDirectory(Path.GetDirectoryName(clientDirectory)
            ?? throw new UpdateValidationException("The client directory has no installation root."));
    }

    /// <summary>
    /// Manifest paths are relative paths with '/' separators only. Backslashes, a leading '/',
    /// rooted forms, empty segments ("a//b" or a trailing '/'), "." and "..", and invalid file-name
    /// characters are all rejected. Example: "Client/plugins/x.dll" under root D:\Apps\Lt resolves
    /// to D:\Apps\Lt\Client\plugins\x.dll.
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

        var segments = relativePath.Split('/');
        foreach (var segment in segments)
        {
            if (segment.Length == 0 || segment == "." || segment == ".." || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new UpdateValidationException("Install manifest path is invalid: " + relativePath);
        }

        var rootPath = NormalizeDirectory(installationRoot);
        // Segments are rejoined with the platform separator before combining. The IsChildPath test
        // after GetFullPath is a second containment check on the final path.
        var combined = Path.GetFullPath(Path.Combine(rootPath, string.Join(Path.DirectorySeparatorChar.ToString(), segments)));
        if (!IsChildPath(combined, rootPath))
            throw new UpdateValidationException("Install manifest path escapes the installation directory: " + relativePath);
        return combined;
    }

    /// <summary>
    /// A null value fails Uri.TryCreate. IsDefaultPort accepts an explicit ":443" but rejects, for
    /// example, ":8443".
    /// </summary>
    public static Uri RequireHttpsUri(string? value, string fieldName)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(uri.Host) || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new UpdateValidationException($"The {fieldName} must be a canonical HTTPS URL without credentials, query or fragment.");
        }

        return uri;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and surrounding whitespace, so "-1.0.0" and " 1.0.0" fail,
    /// while leading zeros parse ("01.2.3" gives 1.2.3). Values above int.MaxValue fail TryParse. A
    /// null value becomes empty and fails the part count. The result has no revision component.
    /// </summary>
    public static Version RequireThreePartVersion(string? value, string fieldName)
    {
        var parts = (value ?? string.Empty).Split('.');
        if (parts.Length != 3 ||
            !int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var major) ||
            !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minor) ||
            !int.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var build) ||
            major < 0 || minor < 0 || build < 0)
        {
            throw new UpdateValidationException($"The {fieldName} must contain three non-negative numeric parts.");
        }

        return new Version(major, minor, build);
    }

    public static string GetPackageFileName(UpdatePackageDescriptor package)
    {
        // Missing or empty Sources yield an empty string, which RequireHttpsUri rejects.
        var uri = RequireHttpsUri(package.Sources?.FirstOrDefault()?.Url ?? string.Empty, "MSI package URL");
        var fileName = GetSimpleUriFileName(uri, "MSI package URL");
        if (!string.Equals(Path.GetExtension(fileName), ".msi", StringComparison.OrdinalIgnoreCase))
            throw new UpdateValidationException("The package URL must end in a simple .msi file name.");
        return fileName;
    }

    private static string GetSimpleUriFileName(Uri uri, string fieldName)
    {
        // The check runs on the unescaped name. "Setup%20x.msi" becomes "Setup x.msi", and an
        // encoded character that decodes to a directory separator makes the name fail
        // IsSimpleFileName.
        var fileName = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
        if (!IsSimpleFileName(fileName))
            throw new UpdateValidationException($"The {fieldName} must end in a simple file name.");
        return fileName;
    }

    private static void RequireSchema(int schemaVersion, int expectedSchemaVersion, string documentName)
    {
        if (schemaVersion != expectedSchemaVersion)
            throw new UpdateValidationException($"Unsupported {documentName} schema version: {schemaVersion}.");
    }

    private static void RequireSha256(string? value, string fieldName)
    {
        if (!HashUtility.IsSha256(value))
            throw new UpdateValidationException($"The {fieldName} is not a valid SHA-256 value.");
    }

    /// <summary>
    /// Any depth below the operation directory is accepted. Existence is not checked here.
    /// </summary>
    private static string RequireOperationFile(string value, string operationDirectory, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value))
            throw new UpdateValidationException($"The {fieldName} path must be absolute.");

        var fullPath = Path.GetFullPath(value);
        if (!IsChildPath(fullPath, operationDirectory))
            throw new UpdateValidationException($"The {fieldName} must be stored inside the operation directory.");
        return fullPath;
    }

    /// <summary>
    /// A name is simple when GetFileName returns it unchanged (no directory part) and it contains
    /// no invalid file-name characters. Whitespace-only names fail.
    /// </summary>
    private static bool IsSimpleFileName(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, Path.GetFileName(value), StringComparison.Ordinal)
            && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>
    /// Trailing separators are stripped so that "X\Updates\" and "X\Updates" compare equal.
    /// </summary>
    private static string NormalizeDirectory(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// The appended separator stops "...\Updates2" from counting as inside "...\Updates". A path
    /// equal to the directory is not a child.
    /// </summary>
    private static bool IsChildPath(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        var rootPath = NormalizeDirectory(directory);
        return fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the primary separator is trimmed before the case-insensitive comparison.
    /// </summary>
    private static bool PathsEqual(string left, string right)
        => string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}
