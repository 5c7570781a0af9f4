/*
 * Turns an upload selection into a normalized batch of resources and a publish plan. Files are
 * keyed by the kind/id parsed from their paths. NormalizeResources checks each resource and sorts
 * the batch. ReplaceResources swaps those resources' files into the current manifest, and
 * CreatePlan validates the merged manifest and classifies the change. Uploads are refused unless
 * the client reports protocol version 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.PublicLibrary.Contracts;

public static class ResourcePublishRules
{
    public const int PublicationProtocolVersion = 2;

    public static void RequireCurrentProtocol(int version)
    {
        if (version != PublicationProtocolVersion)
        {
            throw new ResourceContractException("此上传方式需要新版客户端，请更新程序后再上传；本机资料不会改变。");
        }
    }

    /// <summary>
    /// Every file of one resource collapses to the same key, such as "node/abc".
    /// </summary>
    public static string Identity(CloudLibraryManifestFile file)
    {
        var path = ResourceLayout.ParseFilePath(file.Path);
        return path.Kind + "/" + path.Id;
    }

    public static List<CloudLibraryPublishResource> GroupResources(IEnumerable<CloudLibraryManifestFile> files)
    {
        return NormalizeResources(files.GroupBy(Identity, StringComparer.Ordinal).Select(group =>
        {
            // The first file stands for its group, since every member shares the same kind and id;
            // empty input reaches NormalizeResources and throws there.
            var path = ResourceLayout.ParseFilePath(group.First().Path);
            return new CloudLibraryPublishResource { Kind = path.Kind, Id = path.Id, Files = group.ToList() };
        }).ToList());
    }

    public static List<CloudLibraryPublishResource> NormalizeResources(IReadOnlyCollection<CloudLibraryPublishResource> resources)
    {
        if (resources == null || resources.Count == 0)
        {
            throw new ResourceContractException("请选择需要上传的资料。");
        }

        var normalized = new List<CloudLibraryPublishResource>();
        var seenResources = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in resources)
        {
            if (source == null)
            {
                throw new ResourceContractException("上传资料为空。");
            }

            // Called for its checks on kind and id; the returned path is discarded.
            ResourceLayout.DirectoryPath(source.Kind, source.Id);
            // This uses the same kind/id format as Identity, so the ownership check below compares
            // like with like.
            var key = source.Kind + "/" + source.Id;
            if (!seenResources.Add(key))
            {
                throw new ResourceContractException("同一批上传不能重复包含一项资料。");
            }

            if (source.Files == null || source.Files.Count == 0)
            {
                throw new ResourceContractException("上传资料缺少完整文件快照。");
            }

            // Sorting ordinally by path makes each resource's file list independent of input
            // order.
            var files = source.Files.Select(ManifestJson.CloneFile).OrderBy(file => file.Path, StringComparer.Ordinal).ToList();
            if (files.Any(file => Identity(file) != key))
            {
                throw new ResourceContractException("上传文件不属于所选资料。");
            }

            ManifestJson.ValidateFiles(files, true);
            // Exactly one file must parse as metadata, so a resource with zero or two metadata
            // files throws.
            if (files.Count(file => ResourceLayout.ParseFilePath(file.Path).IsMetadata) != 1)
            {
                throw new ResourceContractException("每项上传资料必须包含一份业务 JSON。");
            }

            normalized.Add(new CloudLibraryPublishResource { Kind = source.Kind, Id = source.Id, Files = files });
        }

        // The ordinal sort on kind/id keeps the batch order independent of the caller's order.
        return normalized
            .OrderBy(resource => resource.Kind + "/" + resource.Id, StringComparer.Ordinal)
            .ToList();
    }

    public static List<CloudLibraryManifestFile> ReplaceResources(
        IEnumerable<CloudLibraryManifestFile> current,
        IReadOnlyCollection<CloudLibraryPublishResource> replacements)
    {
        var replaced = NormalizeResources(replacements);
        var replacementIds = new HashSet<string>(
            replaced.Select(resource => resource.Kind + "/" + resource.Id),
            StringComparer.Ordinal);
        // Every current file of a replaced resource is dropped, including paths missing from the
        // new snapshot, so a file removed locally leaves the manifest; files of other resources
        // are kept unchanged.
        var updatedFiles = current
            .Where(file => !replacementIds.Contains(Identity(file)))
            .Concat(replaced.SelectMany(resource => resource.Files))
            .Select(ManifestJson.CloneFile)
            .OrderBy(file => file.Path, StringComparer.Ordinal)
            .ToList();
        ManifestJson.ValidateFiles(updatedFiles, true);
        return updatedFiles;
    }

    /// <summary>
    /// 组合上一清单与本次快照，校验替换后的文件清单并生成修改集合。
    /// </summary>
    public static CloudLibraryPublishPlan CreateReplacementPlan(
        IReadOnlyCollection<CloudLibraryPublishResource> replacements,
        IReadOnlyCollection<CloudLibraryManifestFile> current)
    {
        var resources = NormalizeResources(replacements);
        ReplaceResources(current, resources);
        var files = resources.SelectMany(resource => resource.Files).ToList();
        // Every snapshot file is passed as changed, even ones equal to the current copy, against
        // the already replaced manifest. DisplayName is then overwritten, so two resources with 3
        // and 2 files read "本次上传（2 项资料，5 个文件）".
        var plan = CreatePlan(files, ReplaceResources(current, resources));
        plan.Resources = resources;
        plan.DisplayName = $"本次上传（{resources.Count} 项资料，{files.Count} 个文件）";
        return plan;
    }

    /// <summary>
    /// 按路径、大小与 SHA-256 判断两组文件快照是否相同。
    /// </summary>
    public static bool SameFiles(
        IEnumerable<CloudLibraryManifestFile> first,
        IEnumerable<CloudLibraryManifestFile> second)
    {
        // Both sides are sorted by path before the pairwise comparison, so order is ignored but
        // counts, sizes and digests must match.
        return first.OrderBy(file => file.Path, StringComparer.Ordinal)
                .Select(file => (file.Path, file.Size, file.Sha256))
                .SequenceEqual(
                    second.OrderBy(file => file.Path, StringComparer.Ordinal)
                        .Select(file => (file.Path, file.Size, file.Sha256)));
    }

    /// <summary>
    /// 创建新增或修改资源文件的修改集合。
    /// </summary>
    public static CloudLibraryPublishPlan CreatePlan(
        IReadOnlyCollection<CloudLibraryManifestFile> changed,
        IReadOnlyCollection<CloudLibraryManifestFile> current)
    {
        if (changed == null || changed.Count == 0)
        {
            throw new ResourceContractException("没有可上传的文件。");
        }

        if (changed.Any(f => f == null || string.IsNullOrWhiteSpace(f.Path)))
        {
            throw new ResourceContractException("上传文件项或路径为空。");
        }

        var files = changed.OrderBy(f => f.Path, StringComparer.Ordinal).Select(ManifestJson.CloneFile).ToList();
        // Duplicates are compared ordinally on the full path, so paths differing only in letter
        // case both pass this check.
        if (files.Select(f => f.Path).Distinct(StringComparer.Ordinal).Count() != files.Count)
        {
            throw new ResourceContractException("上传路径重复。");
        }

        // Validation runs on the current manifest merged with the changes, not on the changed
        // files alone.
        ManifestJson.ValidateFiles(ManifestJson.MergeUpserts(current, files), true);
        var paths = files.Select(f => ResourceLayout.ParseFilePath(f.Path)).ToList();
        var kinds = paths.Select(p => p.Kind).Distinct(StringComparer.Ordinal).ToList();
        // If changed files span more than one kind, the plan is MixedFiles. A single kind other than
        // "panel" or "node" maps to EdgeResources.
        var kind = kinds.Count != 1
            ? CloudLibraryPublishKind.MixedFiles
            : kinds[0] == "panel"
                ? CloudLibraryPublishKind.PanelLibrary
                : kinds[0] == "node"
                    ? CloudLibraryPublishKind.NodeResources
                    : CloudLibraryPublishKind.EdgeResources;
        // Three files under "edge/a" and one under "edge/b" give two ids, one kind and therefore
        // an EdgeResources plan.
        var resources = paths.Select(p => p.Kind + "/" + p.Id).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();
        return new CloudLibraryPublishPlan
        {
            Kind = kind,
            DisplayName = $"本次改动（{resources.Count} 项资源，{files.Count} 个文件）",
            ResourceIds = resources,
            Files = files
        };
    }
}
