using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Update.Contracts;
using SoldaTor.UpdateHost.Infrastructure;

namespace SoldaTor.UpdateHost.Services;

/// <summary>
/// Checks every installed file named by the install manifest for presence, size and SHA-256, and
/// returns one line per problem (an empty list when the installation matches).
/// </summary>
internal sealed class InstallManifestVerifier : IInstallManifestVerifier
{
    public Task<IReadOnlyList<string>> VerifyAsync(
        InstallManifest manifest,
        string installationRoot,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Verify(manifest, installationRoot, progress, cancellationToken), cancellationToken);
    }

    private static IReadOnlyList<string> Verify(
        InstallManifest manifest,
        string installationRoot,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        var issues = new List<string>();
        for (var index = 0; index < manifest.Files.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = manifest.Files[index];
            progress?.Report(new UpdateProgress(
                UpdatePhase.VerifyingFiles, "正在校验安装文件", file.Path, index * 100 / manifest.Files.Count));
            var path = UpdateContractValidator.ResolveManifestPath(file.Path, installationRoot);
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                    issues.Add("缺少文件: " + file.Path);
                else if (info.Length != file.Size)
                    issues.Add("文件大小不符: " + file.Path);
                else if (!HashUtility.EqualsSha256(file.Sha256, HashUtility.ComputeSha256(path)))
                    issues.Add("文件内容不符: " + file.Path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                issues.Add("无法读取文件: " + file.Path + " (" + exception.Message + ")");
            }
        }

        return issues;
    }
}
