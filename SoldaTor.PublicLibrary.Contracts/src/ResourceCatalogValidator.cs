/*
 * Checks that a set of resource definitions and a set of file paths match exactly. Each resource's
 * metadata JSON and registered representation assets must be present, and when host hashes are
 * given they must equal the registered digests. Every file must belong to a declared resource.
 * ValidateDefinitions runs first and enforces unique identities and codes and resolvable node
 * edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.PublicLibrary.Contracts
{
    public static class ResourceCatalogValidator
    {
        /// <summary>Proves that the host reserved every declared JSON/asset path.</summary>
        public static void Validate(
            IEnumerable<LibraryResource> resources,
            IEnumerable<string> filePaths,
            IReadOnlyDictionary<string, string>? fileHashes = null)
        {
            var resourceList = resources.ToList();
            // A set despite its name. Each path is parsed first, so a malformed path throws before
            // any resource is checked.
            var orderedFiles = new HashSet<string>(StringComparer.Ordinal);
            foreach (var file in filePaths)
            {
                ResourceLayout.ParseFilePath(file);
                if (!orderedFiles.Add(file))
                    throw new ResourceContractException("资源路径重复：" + file + "。");
            }

            ValidateDefinitions(resourceList);
            var resourceIdentities = new HashSet<string>(
                resourceList.Select(resource => resource.Kind + "/" + resource.Id),
                StringComparer.Ordinal);
            // Gathers every path the resources expect; the final loop rejects any file not listed
            // here.
            var declared = new HashSet<string>(StringComparer.Ordinal);
            foreach (var resource in resourceList)
            {
                var metadataPath = ResourceLayout.MetadataPath(resource.Kind, resource.Id);
                declared.Add(metadataPath);
                if (!orderedFiles.Contains(metadataPath)) throw new ResourceContractException("资源缺少 JSON：" + resource.Id + "。");
                foreach (var representation in resource.Representations)
                {
                    var path = ResourceLayout.RepresentationPath(resource.Kind, resource.Id, representation.Key);
                    declared.Add(path);
                    if (!orderedFiles.Contains(path)) throw new ResourceContractException("资源 " + (resource.Code ?? resource.Name) + " 缺少已登记的 " + representation.Key + " 资产。");
                    // When hashes are supplied, a missing entry counts as a mismatch; digests are
                    // compared as exact strings.
                    if (fileHashes != null && (!fileHashes.TryGetValue(path, out var hostHash) || hostHash != representation.Value.Sha256))
                        throw new ResourceContractException("宿主资产摘要与登记不符：" + path + "。");
                }
            }

            // Rejects a file whose kind and id match no resource, or that belongs to a resource
            // but is not one of its declared paths.
            foreach (var file in orderedFiles)
            {
                var parsed = ResourceLayout.ParseFilePath(file);
                if (!resourceIdentities.Contains(parsed.Kind + "/" + parsed.Id) || !declared.Contains(file))
                    throw new ResourceContractException("文件没有对应的资源或宿主资产登记：" + file + "。");
            }
        }

        /// <summary>
        /// Identities are kind/id compared ordinally. Codes must be unique per kind, ignoring case,
        /// except for panel resources: two resources of the same non-panel kind with codes "A1" and
        /// "a1" conflict.
        /// </summary>
        public static void ValidateDefinitions(IEnumerable<LibraryResource> resources)
        {
            var resourceList = resources.ToList();
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Built from the whole list before the loop, so a node may reference an edge that
            // appears later.
            var edgeIds = new HashSet<string>(
                resourceList.OfType<EdgeResource>().Select(edge => edge.Id), StringComparer.Ordinal);
            foreach (var resource in resourceList)
            {
                ResourceJson.Validate(resource);
                if (!identities.Add(resource.Kind + "/" + resource.Id))
                    throw new ResourceContractException("资源身份重复：" + resource.Kind + "/" + resource.Id + "。");
                if (resource.Kind != "panel" && !sources.Add(resource.Kind + "/" + resource.Code))
                    throw new ResourceContractException("同一来源的资源编号重复：" + resource.Code + "。");
                if (resource is NodeResource node)
                    foreach (var edgeId in node.Data.EdgeIds)
                        if (!edgeIds.Contains(edgeId))
                            throw new ResourceContractException("节点 " + node.Code + " 缺少同源收边：" + edgeId + "。");
            }
        }
    }
}
