/*
 * Checks that package download URLs in a release descriptor point at the expected release paths on
 * two fixed hosts. MatchesPackageSources checks a whole package. It requires the two automatic
 * sources and takes the file name from the first URL. Then it demands that both URLs carry the
 * same canonical release path on their own hosts. The smaller helpers can also be called alone.
 */
using System;
using System.IO;

namespace SoldaTor.Update.Contracts;

public static class UpdateSourcePolicy
{
    public const string CloudflareHost = "mirror.updates.example";

    public const string R2Host = "storage.updates.example";

    /// <summary>
    /// Example: channel "preview", version "1.2.3" and file "a.msi" give
    /// "/preview/releases/v1.2.3/a.msi". Any other channel, including "Preview" under ordinal
    /// comparison, gives "/releases/v1.2.3/a.msi".
    /// </summary>
    public static string GetReleaseAssetPath(string channel, string version, string fileName)
    {
        var releasesPath = string.Equals(channel, "preview", StringComparison.Ordinal)
            ? "/preview/releases/"
            : "/releases/";
        return releasesPath + "v" + version + "/" + fileName;
    }

    public static bool MatchesReleaseAssetUri(string? value, string host, string channel, string version, string fileName)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && MatchesCanonicalHttpsUri(uri, host, GetReleaseAssetPath(channel, version, fileName));
    }

    public static bool HasAutomaticPackageSources(UpdatePackageDescriptor package)
    {
        // A null list fails the property pattern, so this returns false instead of throwing.
        return package.Sources is { Count: 2 }
            && package.Sources[0] is { Id: "r2", Automatic: true }
            && package.Sources[1] is { Id: "cloudflare", Automatic: true };
    }

    public static bool MatchesPackageSources(UpdatePackageDescriptor package, string channel, string version)
    {
        if (!HasAutomaticPackageSources(package)
            || !Uri.TryCreate(package.Sources[0].Url, UriKind.Absolute, out var r2Uri))
        {
            return false;
        }

        // The name comes from the r2 URL, and the cloudflare URL must then end in the same name. A
        // path ending in a slash yields an empty name and is rejected.
        var fileName = Path.GetFileName(r2Uri.AbsolutePath);
        if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return false;
        }

        // For kind "msi" the name must equal the fixed installer prefix with the version inserted;
        // version "2.0" requires a name ending in "_v2.0.msi".
        if (string.Equals(package.Kind, "msi", StringComparison.Ordinal)
            && !string.Equals(fileName, "LightningCAD_Installer_v" + version + ".msi", StringComparison.Ordinal))
        {
            return false;
        }

        return MatchesCanonicalHttpsUri(r2Uri, R2Host, GetReleaseAssetPath(channel, version, fileName))
            && MatchesReleaseAssetUri(package.Sources[1].Url, CloudflareHost, channel, version, fileName);
    }

    public static bool MatchesCanonicalHttpsUri(Uri? uri, string host, string path)
    {
        return uri is not null
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment)
            && string.Equals(uri.AbsolutePath, path, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns "r2" or "cloudflare" for the two known hosts, the raw host name for any other URL,
    /// and an empty string for null.
    /// </summary>
    internal static string InferSourceId(Uri? uri)
    {
        if (uri is null)
        {
            return string.Empty;
        }

        if (string.Equals(uri.Host, R2Host, StringComparison.OrdinalIgnoreCase))
        {
            return "r2";
        }

        return string.Equals(uri.Host, CloudflareHost, StringComparison.OrdinalIgnoreCase)
            ? "cloudflare"
            : uri.Host;
    }
}
