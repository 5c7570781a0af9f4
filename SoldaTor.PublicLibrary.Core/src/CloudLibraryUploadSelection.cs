/*
 * Chooses which catalog resources to publish to the cloud library by comparing each record's files
 * with the baseline manifest. Files builds the per-record file list: one metadata entry plus one
 * entry per asset, sorted by path. Both change detection and the publish plan use that list.
 * CreatePlan walks outward from the selected identities, pulls in changed edges that selected
 * nodes reference, and hands everything it collected to
 * ResourcePublishRules.CreateReplacementPlan.
 */
namespace SoldaTor.PublicLibrary.Core
{
    using SoldaTor.PublicLibrary.Contracts;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public static class CloudLibraryUploadSelection
    {
        public static IReadOnlyList<ResourceRecord> ChangedResources(ResourceCatalog catalog, CloudLibraryBaselineSnapshot baseline)
        {
            return catalog.Resources.Where(record => IsChanged(record, baseline.Manifest.Files)).ToList();
        }

        public static bool IsChanged(ResourceRecord record, IReadOnlyCollection<CloudLibraryManifestFile> baseline)
        {
            // A record that fails business or asset checks always counts as changed, so it appears
            // in ChangedResources even if its files match; CreatePlan then refuses to publish it.
            if (!record.IsBusinessValid || !record.AreAssetsIntact)
                return true;
            // This "kind/id" string must equal what ResourcePublishRules.Identity yields for this
            // resource's baseline files, or the baseline looks empty and the record is reported as
            // changed.
            string identity = record.Key.Kind + "/" + record.Key.Id;
            return !ResourcePublishRules.SameFiles(Files(record), baseline.Where(file => ResourcePublishRules.Identity(file) == identity));
        }

        public static CloudLibraryPublishPlan CreatePlan(ResourceCatalog catalog, CloudLibraryBaselineSnapshot baseline, IEnumerable<string> selectedResourceIds)
        {
            // Keys use the same "kind/id" form as the selected ids and the "edge/" lookups below;
            // a duplicate identity in the catalog makes ToDictionary throw.
            var byIdentity = catalog.Resources.ToDictionary(record => record.Key.Kind + "/" + record.Key.Id, System.StringComparer.Ordinal);
            var queue = new Queue<string>(selectedResourceIds.Distinct(System.StringComparer.Ordinal));
            var visited = new HashSet<string>(System.StringComparer.Ordinal);
            var resources = new List<CloudLibraryPublishResource>();
            while (queue.Count != 0)
            {
                string identity = queue.Dequeue();
                // The visited set keeps a resource from being added twice, e.g. an edge that is
                // selected directly and is also referenced by a selected node.
                if (!visited.Add(identity)) continue;
                // A selected identity missing from the catalog means the local copy changed since
                // the selection was made, so the caller must reload.
                if (!byIdentity.TryGetValue(identity, out ResourceRecord record))
                    throw new ResourceChangedException("所选资料已不在云端副本中，请重新读取：" + identity);
                if (!record.IsBusinessValid || !record.AreAssetsIntact)
                    throw new ResourceContractException("请先修复所选资料：" + (record.Resource.Code ?? record.Resource.Name) + "；" + string.Join("；", record.Problems.Concat(record.AssetProblems)));
                resources.Add(new CloudLibraryPublishResource { Kind = record.Key.Kind, Id = record.Key.Id, Files = Files(record) });
                // Only nodes pull in dependencies; edges added here are not expanded further
                // because they are not NodeResource.
                if (record.Resource is NodeResource node)
                {
                    foreach (string edgeId in node.Data.EdgeIds)
                    {
                        string edgeIdentity = "edge/" + edgeId;
                        if (!byIdentity.TryGetValue(edgeIdentity, out ResourceRecord edge))
                            throw new ResourceContractException("所选节点缺少同来源收边：" + edgeId);
                        // A referenced edge must exist, but it is queued only if it differs from
                        // the baseline, since an unchanged edge is already published.
                        if (IsChanged(edge, baseline.Manifest.Files)) queue.Enqueue(edgeIdentity);
                    }
                }
            }
            return ResourcePublishRules.CreateReplacementPlan(resources, baseline.Manifest.Files);
        }

        public static List<CloudLibraryManifestFile> Files(ResourceRecord record)
        {
            // Sizes are read from disk at call time, while hashes come from the record, so a file
            // changed after cataloguing can mismatch its hash.
            var files = new List<CloudLibraryManifestFile>
            {
                new CloudLibraryManifestFile { Path = ResourceLayout.MetadataPath(record.Key.Kind, record.Key.Id), Size = new FileInfo(record.MetadataPath).Length, Sha256 = record.MetadataHash }
            };
            foreach (ResourceAssetRecord asset in record.Assets.Values)
                files.Add(new CloudLibraryManifestFile { Path = ResourceLayout.RepresentationPath(record.Key.Kind, record.Key.Id, asset.Host), Size = new FileInfo(asset.Path).Length, Sha256 = asset.ActualHash });
            // Ordinal path order makes the list deterministic for comparison and manifests.
            return files.OrderBy(file => file.Path, System.StringComparer.Ordinal).ToList();
        }
    }
}
