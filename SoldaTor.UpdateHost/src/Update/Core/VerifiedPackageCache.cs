/*
 * Keeps, under one root directory, verified update packages in per-channel, per-version entry
 * directories. Each entry holds the .msi, its install manifest and a cache.json metadata record.
 * DownloadAsync and StoreVerified fill a fresh ".staging-" directory guarded by an exclusive
 * ".lease" file and write the metadata last. They then swap the staging directory into the version
 * directory through a ".old-" backup and delete the channel's other version directories. TryGet
 * accepts an entry only when the metadata identity matches the descriptors and both files
 * re-verify, and DownloadAsync returns through TryGet. Staging and backup directories whose whole
 * tree is over seven days old and unleased are swept whenever the cache is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Update.Contracts;

namespace SoldaTor.Update.Core
{
    public sealed class VerifiedPackageCache
    {
        private const string MetadataFileName = "cache.json";
        private const string StagingLeaseSuffix = ".lease";
        /// <summary>
        /// A staging or backup directory is swept only when it and everything beneath it were last
        /// written before now minus this span.
        /// </summary>
        private static readonly TimeSpan LegacyDirectoryCleanupAge = TimeSpan.FromDays(7);
        /// <summary>
        /// Called by PromoteDirectory after any existing entry has been moved to its backup and
        /// before staging is moved in. An exception thrown here goes through the restore path.
        /// </summary>
        private readonly Action _beforeStagingPublish;
        /// <summary>
        /// Maps a channel directory to a new staging path. The lease is the sibling path plus
        /// ".lease", so this result also decides where the lease file lives.
        /// </summary>
        private readonly Func<string, string> _stagingDirectoryFactory;

        public VerifiedPackageCache(string rootDirectory)
            : this(rootDirectory, null, null)
        {
        }

        internal VerifiedPackageCache(
            string rootDirectory,
            Action beforeStagingPublish,
            Func<string, string> stagingDirectoryFactory = null)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                throw new ArgumentException("The cache root is required.", "rootDirectory");
            }

            // The root is resolved to a full path once, against the current directory at
            // construction. Later Path.Combine results and IsChildPath comparisons then work on
            // absolute paths.
            RootDirectory = Path.GetFullPath(rootDirectory);
            _beforeStagingPublish = beforeStagingPublish;
            _stagingDirectoryFactory = stagingDirectoryFactory ?? CreateDefaultStagingDirectory;
        }

        public string RootDirectory { get; }

        public static VerifiedPackageCache CreateDefault()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Resolves to the per-user LocalApplicationData folder plus
            // SoldaTor\Updates\package-cache.
            return new VerifiedPackageCache(Path.Combine(localAppData, "SoldaTor", "Updates", "package-cache"));
        }

        internal void CleanupLegacyDirectories(string channel)
        {
            CleanupLegacyDirectories(GetChannelDirectory(channel), DateTime.UtcNow);
        }

        /// <summary>
        /// Returns false rather than throwing for an unsupported channel, an unusable source or
        /// manifest URL, missing or mismatched metadata, paths outside the entry, or a failed size
        /// or hash check. The I/O, access, data, serialization and argument exceptions caught below
        /// also become false.
        /// </summary>
        public bool TryGet(
            UpdateReleaseDescriptor release,
            UpdatePackageDescriptor package,
            out VerifiedPackageCacheEntry entry,
            CancellationToken cancellationToken = default)
        {
            entry = null;
            cancellationToken.ThrowIfCancellationRequested();
            string packageFileName;
            string manifestFileName;
            if (!UpdateContractConstants.IsSupportedChannel(release.Channel) ||
                !TryGetPackageFileName(package, out packageFileName) ||
                !TryGetManifestFileName(package, out manifestFileName))
            {
                return false;
            }

            // Every lookup sweeps stale staging and backup directories first. This runs outside
            // the try below, as does the entry path built next.
            CleanupLegacyDirectories(release.Channel);
            string entryDirectory = GetEntryDirectory(release.Channel, release.Version);
            string metadataPath = Path.Combine(entryDirectory, MetadataFileName);
            try
            {
                if (!File.Exists(metadataPath))
                {
                    return false;
                }

                VerifiedPackageCacheMetadata metadata = ReadMetadata(metadataPath);
                // A cache.json written for another version, kind, file name, size or hash is not
                // reused, even when it sits in the right directory.
                if (!IdentityMatches(metadata, release, package, packageFileName, manifestFileName))
                {
                    return false;
                }

                // FileName has already been required to equal the simple name taken from the URL.
                // The containment check still rejects anything that would resolve outside the
                // entry directory.
                var packagePath = Path.Combine(entryDirectory, metadata.FileName);
                var manifestPath = Path.Combine(entryDirectory, metadata.ManifestFileName);
                if (!IsChildPath(packagePath, entryDirectory) ||
                    !IsChildPath(manifestPath, entryDirectory))
                {
                    return false;
                }

                // The metadata stores no manifest size, so the manifest is checked against its
                // current length, must be non-empty, and must match the recorded hash.
                if (!VerifiedDownloadEngine.IsVerifiedFile(packagePath, metadata.Size, metadata.Sha256) ||
                    !IsVerifiedManifest(manifestPath, metadata.ManifestSha256))
                {
                    return false;
                }

                entry = new VerifiedPackageCacheEntry(metadata, entryDirectory, packagePath, manifestPath);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (System.Runtime.Serialization.SerializationException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads the manifest, then the package from the declared automatic sources in order
        /// (r2, then cloudflare with retries). A source that fails hands on to the next one, which
        /// continues the same partial file. Each failed attempt is passed to onFailure.
        /// </summary>
        public async Task<VerifiedPackageCacheEntry> DownloadAsync(
            UpdateReleaseDescriptor release,
            UpdatePackageDescriptor package,
            VerifiedDownloadEngine downloader,
            IProgress<VerifiedDownloadProgress> progress,
            CancellationToken cancellationToken,
            Action<VerifiedDownloadFailure> onFailure = null)
        {
            if (!UpdateContractConstants.IsSupportedChannel(release.Channel))
            {
                throw new InvalidDataException("The release channel is not supported.");
            }

            // Only the canonical r2 and cloudflare URLs of this channel and version are accepted,
            // so a descriptor cannot point the cache at an arbitrary URL.
            if (!UpdateSourcePolicy.MatchesPackageSources(package, release.Channel, release.Version))
            {
                throw new InvalidDataException("The package sources are not the release's automatic r2 and cloudflare URLs.");
            }

            string packageFileName;
            string manifestFileName;
            if (!TryGetPackageFileName(package, out packageFileName) ||
                !TryGetManifestFileName(package, out manifestFileName))
            {
                throw new InvalidDataException("The package and manifest URLs must end in simple file names.");
            }

            // Staging is created inside the channel directory, so it is on the same volume as the
            // entries and can be published with Directory.Move.
            string channelDirectory = GetChannelDirectory(release.Channel);
            Directory.CreateDirectory(channelDirectory);
            CleanupLegacyDirectories(channelDirectory, DateTime.UtcNow);
            string stagingDirectory = _stagingDirectoryFactory(channelDirectory);
            Directory.CreateDirectory(stagingDirectory);
            string stagingLeasePath = GetStagingLeasePath(stagingDirectory);
            FileStream stagingLease = null;
            string packagePath = Path.Combine(stagingDirectory, packageFileName);
            string manifestPath = Path.Combine(stagingDirectory, manifestFileName);
            try
            {
                // If the lease file already exists, CreateNew throws IOException and stagingLease
                // stays null. The finally block then leaves the staging directory for the
                // age-based sweep.
                stagingLease = AcquireStagingLease(stagingLeasePath);
                // The manifest is fetched and verified before any package source is tried. A
                // failure propagates, and the finally block removes staging.
                await downloader.DownloadManifestAsync(
                    package.InstallManifestUrl,
                    manifestPath,
                    package.InstallManifestSha256,
                    progress,
                    cancellationToken,
                    onFailure).ConfigureAwait(false);
                // The loop has no bound of its own and ends by break on success or by the last
                // source's exception. Sources cannot be empty here, because TryGetPackageFileName
                // already needed a first source.
                for (int index = 0; ; index++)
                {
                    UpdatePackageSourceDescriptor source = package.Sources[index];
                    try
                    {
                        // A source with the Cloudflare id gets the retrying download; every other
                        // id gets a single DownloadPackageAsync call.
                        if (string.Equals(source.Id, UpdateContractConstants.CloudflareSourceId, StringComparison.Ordinal))
                        {
                            await downloader.DownloadCloudflareWithRetryAsync(
                                source,
                                packagePath,
                                package.Size,
                                package.Sha256,
                                progress,
                                cancellationToken,
                                onFailure).ConfigureAwait(false);
                        }
                        else
                        {
                            await downloader.DownloadPackageAsync(
                                source,
                                packagePath,
                                package.Size,
                                package.Sha256,
                                progress,
                                cancellationToken,
                                onFailure).ConfigureAwait(false);
                        }

                        break;
                    }
                    catch (VerifiedDownloadException) when (index + 1 < package.Sources.Count)
                    {
                    }
                }

                VerifiedPackageCacheMetadata metadata = new VerifiedPackageCacheMetadata
                {
                    SchemaVersion = UpdateContractConstants.CacheMetadataSchemaVersion,
                    Channel = release.Channel,
                    Version = release.Version,
                    Kind = package.Kind,
                    FileName = packageFileName,
                    Size = package.Size,
                    Sha256 = package.Sha256,
                    ManifestFileName = manifestFileName,
                    ManifestSha256 = package.InstallManifestSha256
                };
                // Metadata is written only after both files are verified in staging. A staging
                // directory without cache.json therefore never passes TryGet.
                WriteMetadata(Path.Combine(stagingDirectory, MetadataFileName), metadata);

                string entryDirectory = GetEntryDirectory(release.Channel, release.Version);
                // Publishes first, then removes the channel's other versions, so a failure in
                // publishing leaves the previous entries in place.
                PromoteDirectory(stagingDirectory, entryDirectory);
                CleanupOlderEntries(release.Channel, entryDirectory);

                VerifiedPackageCacheEntry entry;
                // Reopening re-reads the metadata and re-hashes the published files, so the
                // returned entry has passed exactly the checks any later TryGet makes.
                if (!TryGet(release, package, out entry) || entry == null)
                {
                    throw new InvalidDataException("The verified package cache entry could not be reopened.");
                }

                return entry;
            }
            finally
            {
                // Runs on success too. By then staging has been moved away, so only the sibling
                // lease file is actually removed.
                ReleaseStagingLeaseAndCleanup(stagingLease, stagingLeasePath, stagingDirectory);
            }
        }

        /// <summary>
        /// Copies already-downloaded files into the cache with the same staging, publish and
        /// cleanup steps as DownloadAsync. The channel is checked here only as a path segment, and
        /// no reopen follows.
        /// </summary>
        public void StoreVerified(
            UpdateReleaseDescriptor release,
            UpdatePackageDescriptor package,
            string manifestPath,
            string packagePath)
        {
            string packageFileName;
            string manifestFileName;
            if (!TryGetPackageFileName(package, out packageFileName) ||
                !TryGetManifestFileName(package, out manifestFileName))
            {
                throw new InvalidDataException("The package and manifest URLs must end in simple file names.");
            }

            if (!VerifiedDownloadEngine.IsVerifiedFile(packagePath, package.Size, package.Sha256))
            {
                throw new InvalidDataException("The downloaded package cannot be cached before verification.");
            }
            // The descriptor gives no manifest size, so the file's own length is passed as the
            // expected size and only the hash constrains the content.
            FileInfo manifestInfo = new FileInfo(manifestPath);
            if (!manifestInfo.Exists ||
                !VerifiedDownloadEngine.IsVerifiedFile(manifestPath, manifestInfo.Length, package.InstallManifestSha256))
            {
                throw new InvalidDataException("The downloaded install manifest cannot be cached before verification.");
            }

            string channelDirectory = GetChannelDirectory(release.Channel);
            Directory.CreateDirectory(channelDirectory);
            CleanupLegacyDirectories(channelDirectory, DateTime.UtcNow);
            string stagingDirectory = _stagingDirectoryFactory(channelDirectory);
            Directory.CreateDirectory(stagingDirectory);
            string stagingLeasePath = GetStagingLeasePath(stagingDirectory);
            FileStream stagingLease = null;
            try
            {
                stagingLease = AcquireStagingLease(stagingLeasePath);
                // Files are copied, not moved, so the caller keeps its own copies. Overwrite is
                // off because staging was just created empty.
                File.Copy(packagePath, Path.Combine(stagingDirectory, packageFileName), false);
                File.Copy(manifestPath, Path.Combine(stagingDirectory, manifestFileName), false);
                WriteMetadata(Path.Combine(stagingDirectory, MetadataFileName), new VerifiedPackageCacheMetadata
                {
                    SchemaVersion = UpdateContractConstants.CacheMetadataSchemaVersion,
                    Channel = release.Channel,
                    Version = release.Version,
                    Kind = package.Kind,
                    FileName = packageFileName,
                    Size = package.Size,
                    Sha256 = package.Sha256,
                    ManifestFileName = manifestFileName,
                    ManifestSha256 = package.InstallManifestSha256
                });

                string entryDirectory = GetEntryDirectory(release.Channel, release.Version);
                PromoteDirectory(stagingDirectory, entryDirectory);
                CleanupOlderEntries(release.Channel, entryDirectory);
            }
            finally
            {
                ReleaseStagingLeaseAndCleanup(stagingLease, stagingLeasePath, stagingDirectory);
            }
        }

        /// <summary>
        /// Throws ArgumentException for a blank or unsafe channel or version. For example, "1.2.3"
        /// gives root\channel\1.2.3, while "1.2/3" is rejected.
        /// </summary>
        public string GetEntryDirectory(string channel, string version)
        {
            ValidatePathSegment(channel, "channel");
            ValidatePathSegment(version, "version");
            return Path.Combine(GetChannelDirectory(channel), version);
        }

        private string GetChannelDirectory(string channel)
        {
            ValidatePathSegment(channel, "channel");
            return Path.Combine(RootDirectory, channel);
        }

        private static bool IdentityMatches(
            VerifiedPackageCacheMetadata metadata,
            UpdateReleaseDescriptor release,
            UpdatePackageDescriptor package,
            string packageFileName,
            string manifestFileName)
        {
            // Hashes are compared ignoring case, so "ABC..." in the metadata matches "abc..." in
            // the descriptor. Every other field must match exactly, ordinal.
            return metadata.SchemaVersion == UpdateContractConstants.CacheMetadataSchemaVersion &&
                string.Equals(metadata.Channel, release.Channel, StringComparison.Ordinal) &&
                string.Equals(metadata.Version, release.Version, StringComparison.Ordinal) &&
                string.Equals(metadata.Kind, package.Kind, StringComparison.Ordinal) &&
                string.Equals(metadata.FileName, packageFileName, StringComparison.Ordinal) &&
                metadata.Size == package.Size &&
                string.Equals(metadata.Sha256, package.Sha256, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(metadata.ManifestFileName, manifestFileName, StringComparison.Ordinal) &&
                string.Equals(metadata.ManifestSha256, package.InstallManifestSha256, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsVerifiedManifest(string path, string expectedSha256)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists &&
                    info.Length > 0 &&
                    VerifiedDownloadEngine.IsVerifiedFile(path, info.Length, expectedSha256);
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static bool TryGetPackageFileName(UpdatePackageDescriptor package, out string fileName)
        {
            // Only the first source's URL names the package file; later sources are never
            // consulted for the name.
            var source = package.Sources == null ? null : package.Sources.FirstOrDefault();
            return TryGetSimpleFileName(source == null ? null : source.Url, ".msi", out fileName);
        }

        private static bool TryGetManifestFileName(UpdatePackageDescriptor package, out string fileName)
        {
            return TryGetSimpleFileName(package.InstallManifestUrl, ".json", out fileName);
        }

        private static bool TryGetSimpleFileName(string value, string extension, out string fileName)
        {
            fileName = null;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var candidate = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
            if (string.IsNullOrWhiteSpace(candidate) ||
                !string.Equals(candidate, Path.GetFileName(candidate), StringComparison.Ordinal) ||
                !string.Equals(Path.GetExtension(candidate), extension, StringComparison.OrdinalIgnoreCase) ||
                candidate.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }

            fileName = candidate;
            return true;
        }

        private static VerifiedPackageCacheMetadata ReadMetadata(string path)
        {
            var serializer = new DataContractJsonSerializer(typeof(VerifiedPackageCacheMetadata));
            using (FileStream stream = File.OpenRead(path))
            {
                // The as cast gives null for an object of another type. Serializer exceptions
                // propagate to the caller, and TryGet turns them into false.
                VerifiedPackageCacheMetadata value = serializer.ReadObject(stream) as VerifiedPackageCacheMetadata;
                if (value == null)
                {
                    throw new InvalidDataException("Invalid package cache metadata.");
                }

                return value;
            }
        }

        private static void WriteMetadata(string path, VerifiedPackageCacheMetadata metadata)
        {
            // Serializing into memory first means a serializer failure writes nothing.
            // WriteAllBytes then replaces any existing file.
            var serializer = new DataContractJsonSerializer(typeof(VerifiedPackageCacheMetadata));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, metadata);
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        private void PromoteDirectory(string stagingDirectory, string finalDirectory)
        {
            string parent = Path.GetDirectoryName(finalDirectory);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // The backup name is unique per call, so concurrent or repeated publishes never
            // collide on it.
            string backup = finalDirectory + ".old-" + Guid.NewGuid().ToString("N");
            bool movedExisting = false;
            try
            {
                if (Directory.Exists(finalDirectory))
                {
                    Directory.Move(finalDirectory, backup);
                    movedExisting = true;
                    // Stamping the backup with the current time keeps the seven-day sweep from
                    // taking it right away if the delete below fails.
                    Directory.SetLastWriteTimeUtc(backup, DateTime.UtcNow);
                }

                if (_beforeStagingPublish != null)
                {
                    _beforeStagingPublish();
                }

                Directory.Move(stagingDirectory, finalDirectory);
                if (movedExisting)
                {
                    TryDeleteDirectory(backup);
                }
            }
            catch
            {
                // The old entry is restored only when the staging move did not land and the backup
                // still exists. The exception is always rethrown.
                if (!Directory.Exists(finalDirectory) && movedExisting && Directory.Exists(backup))
                {
                    Directory.Move(backup, finalDirectory);
                }

                throw;
            }
        }

        /// <summary>
        /// Deletes every other directory in the channel except staging and backup names. That
        /// spares other writers' in-progress staging and leaves backups to the age-based sweep.
        /// Paths are compared as full paths, ignoring case. Enumeration errors are ignored.
        /// </summary>
        private void CleanupOlderEntries(string channel, string retainedDirectory)
        {
            string channelDirectory = GetChannelDirectory(channel);
            try
            {
                foreach (string directory in Directory.EnumerateDirectories(channelDirectory))
                {
                    if (!string.Equals(Path.GetFullPath(directory), Path.GetFullPath(retainedDirectory), StringComparison.OrdinalIgnoreCase) &&
                        !Path.GetFileName(directory).StartsWith(".staging-", StringComparison.OrdinalIgnoreCase) &&
                        Path.GetFileName(directory).IndexOf(".old-", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        TryDeleteDirectory(directory);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private void CleanupLegacyDirectories(string channelDirectory, DateTime utcNow)
        {
            if (!Directory.Exists(channelDirectory))
            {
                return;
            }

            DateTime cutoffUtc = utcNow - LegacyDirectoryCleanupAge;
            IEnumerable<string> directories;
            try
            {
                // Taking a snapshot keeps deletions from disturbing the enumeration, and an
                // enumeration error here ends the sweep quietly.
                directories = Directory.EnumerateDirectories(channelDirectory).ToArray();
            }
            catch (IOException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }

            foreach (string directory in directories)
            {
                string name = Path.GetFileName(directory);
                bool isStaging = name.StartsWith(".staging-", StringComparison.OrdinalIgnoreCase);
                bool isBackup = name.IndexOf(".old-", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isStaging && !isBackup)
                {
                    continue;
                }

                // Age is checked before the lease. For example, a staging directory with a file
                // written three days ago fails the seven-day cutoff and stays.
                if (!IsOlderThan(directory, cutoffUtc))
                {
                    continue;
                }

                if (isStaging && IsStagingInUse(directory))
                {
                    continue;
                }

                try
                {
                    // A staging directory's lease file is removed only after the directory itself
                    // is gone; backups have no lease.
                    if (TryDeleteDirectory(directory) && isStaging)
                    {
                        TryDeleteFile(GetStagingLeasePath(directory));
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private static FileStream AcquireStagingLease(string leasePath)
        {
            // CreateNew fails when the file exists, and FileShare.None makes any other open fail
            // while this stream is held. IsStagingInUse relies on that second effect.
            return new FileStream(leasePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        }

        private static void ReleaseStagingLeaseAndCleanup(
            FileStream stagingLease,
            string stagingLeasePath,
            string stagingDirectory)
        {
            // With no lease held, nothing is removed, not even the staging directory this call
            // created.
            if (stagingLease == null)
            {
                return;
            }

            // The stream is disposed before the file is deleted, because a file held open with
            // FileShare.None cannot be deleted on Windows.
            stagingLease.Dispose();
            TryDeleteFile(stagingLeasePath);
            TryDeleteDirectory(stagingDirectory);
        }

        private static string CreateDefaultStagingDirectory(string channelDirectory)
        {
            // The ".staging-" prefix followed by 32 hex digits must match the prefix the cleanup
            // methods test for.
            return Path.Combine(channelDirectory, string.Format(CultureInfo.InvariantCulture, ".staging-{0:N}", Guid.NewGuid()));
        }

        private static string GetStagingLeasePath(string stagingDirectory)
        {
            return stagingDirectory + StagingLeaseSuffix;
        }

        private static bool IsStagingInUse(string stagingDirectory)
        {
            string leasePath = GetStagingLeasePath(stagingDirectory);
            // A staging directory with no lease file counts as unused.
            if (!File.Exists(leasePath))
            {
                return false;
            }

            try
            {
                // Opening the file exclusively succeeds only when no holder remains; the stream is
                // disposed at once and the result is not in use.
                using (new FileStream(leasePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                // An access failure also counts as in use, so the directory is kept.
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack. It returns false on a missing
        /// directory, any reparse point, or any directory or file written after the cutoff. A tree
        /// containing a link or junction is therefore never judged stale, and any I/O or access
        /// error also keeps the tree.
        /// </summary>
        private static bool IsOlderThan(string directory, DateTime cutoffUtc)
        {
            try
            {
                var pending = new Stack<DirectoryInfo>();
                pending.Push(new DirectoryInfo(directory));
                while (pending.Count > 0)
                {
                    DirectoryInfo current = pending.Pop();
                    if (!current.Exists ||
                        (current.Attributes & FileAttributes.ReparsePoint) != 0 ||
                        current.LastWriteTimeUtc > cutoffUtc)
                    {
                        return false;
                    }

                    foreach (FileInfo file in current.EnumerateFiles())
                    {
                        if ((file.Attributes & FileAttributes.ReparsePoint) != 0 ||
                            file.LastWriteTimeUtc > cutoffUtc)
                        {
                            return false;
                        }
                    }

                    foreach (DirectoryInfo child in current.EnumerateDirectories())
                    {
                        pending.Push(child);
                    }
                }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void ValidatePathSegment(string value, string parameterName)
        {
            // Rejects blank values, "." and "..", invalid file-name characters and either
            // separator. For example, "../x" fails, so a segment can never climb out of the root.
            if (string.IsNullOrWhiteSpace(value) ||
                value == "." ||
                value == ".." ||
                value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                value.IndexOf(Path.DirectorySeparatorChar) >= 0 ||
                value.IndexOf(Path.AltDirectorySeparatorChar) >= 0)
            {
                throw new ArgumentException("The cache path segment is invalid.", parameterName);
            }
        }

        private static bool IsChildPath(string path, string directory)
        {
            string fullPath = Path.GetFullPath(path);
            // The directory is trimmed and then given one separator, so "C:\cache\1.0" does not
            // claim "C:\cache\1.0x\a.msi". The comparison ignores case, and the directory itself
            // is not its own child.
            string fullDirectory = Path.GetFullPath(directory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            return fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes recursively and reports whether the path is gone afterward, so a path that never
        /// existed yields true. I/O and access failures yield false.
        /// </summary>
        private static bool TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }

                return !Directory.Exists(path);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Best effort: a missing file is skipped, and I/O or access errors are ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
