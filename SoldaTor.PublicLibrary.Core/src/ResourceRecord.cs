/*
 * Wraps a loaded resource with its metadata location and hashes, and builds one asset record per
 * representation at construction. It also computes BusinessHash and Fingerprint from the resource
 * and any supplied asset hashes at that point. The problem lists start empty; filling them later
 * changes IsBusinessValid and AreAssetsIntact but not the hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core
{
    public sealed class ResourceRecord
    {
        public List<string> Problems { get; } = new List<string>();
        public Dictionary<string, ResourceAssetRecord> Assets { get; } = new Dictionary<string, ResourceAssetRecord>(StringComparer.Ordinal);
        public List<string> IntegrityProblems { get; } = new List<string>();
        public List<string> PresentationWarnings { get; } = new List<string>();

        public ResourceRecord(ResourceKey key, string sourceRoot, LibraryResource resource, string metadataPath, string metadataHash,
            IReadOnlyDictionary<string, string>? assetHashes = null)
        {
            Key = key;
            SourceRoot = sourceRoot;
            Resource = resource;
            MetadataPath = metadataPath;
            MetadataHash = metadataHash;
            foreach (var pair in resource.Representations)
            {
                // Asset file names resolve relative to the metadata file's directory.
                var path = Path.Combine(Path.GetDirectoryName(metadataPath)!, pair.Value.FileName);
                // Assets without a supplied hash get a null ActualHash, which the fingerprint
                // records as "missing".
                string? hash = assetHashes is not null && assetHashes.TryGetValue(pair.Key, out var verified) ? verified : null;
                Assets.Add(pair.Key, new ResourceAssetRecord(pair.Key, path, pair.Value, hash));
            }
            BusinessHash = ResourceJson.BusinessHash(resource);
            Fingerprint = CalculateFingerprint(resource, Assets.ToDictionary(pair => pair.Key, pair => pair.Value.ActualHash));
        }

        public ResourceKey Key { get; }
        public string SourceRoot { get; }
        public LibraryResource Resource { get; }
        public string MetadataPath { get; }
        public string? DrawingPath => Assets.TryGetValue("cad", out var value) ? value.Path : null;
        public string MetadataHash { get; }
        public string BusinessHash { get; }
        public string? DrawingHash => Assets.TryGetValue("cad", out var value) ? value.ActualHash : null;
        public string Fingerprint { get; }
        /// <summary>
        /// Depends only on Problems, and CopyDefinitions refuses records where this is false.
        /// </summary>
        public bool IsBusinessValid => Problems.Count == 0;
        public IEnumerable<string> AssetProblems => IntegrityProblems.Concat(Assets.Values.SelectMany(asset => asset.Problems));
        public bool AreAssetsIntact => !AssetProblems.Any();

        /// <summary>
        /// Hashes the business hash followed by "host=hash" pairs in ordinal host order, such as
        /// "B:cad=h1;pdf=missing", so dictionary order does not matter. Any asset hash change or
        /// missing hash changes the result.
        /// </summary>
        public static string CalculateFingerprint(LibraryResource resource, IReadOnlyDictionary<string, string?> assetHashes)
        {
            return ResourceJson.Sha256(Encoding.UTF8.GetBytes(ResourceJson.BusinessHash(resource) + ":" + string.Join(";", resource.Representations.Keys
                .OrderBy(host => host, StringComparer.Ordinal).Select(host => host + "=" + (assetHashes.TryGetValue(host, out var hash) ? hash ?? "missing" : "missing")))));
        }
    }
}
