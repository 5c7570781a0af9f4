/*
 * Turns a download overwrite plan into header text and one row per affected resource, listing the
 * local changes the download will replace. Changes are grouped by a resource identity derived from
 * each change's file path. Each group becomes a row whose label and kind come from its first
 * change and whose details join the distinct messages of all its changes.
 */
using SoldaTor.Client.Services.CloudLibraries;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.Client.ViewModels;

public sealed class PublicLibraryDownloadImpactViewModel
{
    public PublicLibraryDownloadImpactViewModel(
        string displayName,
        CloudLibraryDownloadOverwritePlan plan)
    {
        Title = $"{displayName} · 云端副本";
        Description =
            $"本次下载已检查的云端内容版本 {plan.Manifest.Generation}，替换当前云端副本。" +
            "未上传修改会保留在旧副本备份中，不会上传或自动合并。";
        SourceRoot = plan.SourceRoot;
        RecoveryRoot = plan.RecoveryRoot;
        // Validation errors are joined one per line, and the result is empty when there are none.
        Problems = string.Join("\n", plan.Changes.ValidationErrors);
        // Each path is wrapped in a manifest file entry only so the shared identity rule can be
        // applied, letting several changed files of one resource collapse into a single row.
        Items = plan.Changes.Changes.GroupBy(change => ResourcePublishRules.Identity(
                new CloudLibraryManifestFile { Path = change.Path }))
            .Select(group => new PublicLibraryDownloadImpactItem
            {
                Label = (group.First().ResourceCode + " " + group.First().ResourceName).Trim(),
                Identity = group.Key,
                KindLabel = ResourceLayout.ParseFilePath(group.First().Path).Kind switch
                {
                    "panel" => "板材",
                    "node" => "节点",
                    _ => "收边",
                },
                Details = string.Join("；", group.Select(change => change.Kind switch
                {
                    CloudLibraryLocalChangeKind.Added => "本机新增内容将仅在备份中保留",
                    CloudLibraryLocalChangeKind.Missing => "本机缺失文件将以确认的云端版本为准",
                    _ => change.FieldChanges.Count == 0
                        ? "本机图形或文件有修改"
                        : "本机属性修改：" + string.Join("、", change.FieldChanges.Select(field =>
                            FieldLabel(ResourceLayout.ParseFilePath(change.Path).Kind, field.Path))),
                }).Distinct()),
            })
            .ToList();
    }

    /// <summary>
    /// Looks up the field's label among the fields defined for the resource kind. An unmatched path
    /// under /representations/ gets one fixed label, and any other unmatched path gets a generic
    /// one.
    /// </summary>
    private static string FieldLabel(string kind, string path)
    {
        var label = ResourceFields.ForKind(kind).FirstOrDefault(field => field.Path == path)?.Label;
        if (label is not null) return label;
        return path.StartsWith("/representations/", StringComparison.Ordinal) ? "宿主资产" : "其他属性";
    }

    public string Title { get; }
    public string Description { get; }
    public string SourceRoot { get; }
    public string RecoveryRoot { get; }
    public string Problems { get; }
    public IReadOnlyList<PublicLibraryDownloadImpactItem> Items { get; }
}

public sealed class PublicLibraryDownloadImpactItem
{
    public string Label { get; set; } = string.Empty;
    public string Identity { get; set; } = string.Empty;
    public string KindLabel { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}
