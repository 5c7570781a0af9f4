/*
 * Declares checking an install manifest against an installation root. It reports progress, returns
 * a read-only list of strings and needs no cancellation token by default.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Update.Contracts;

namespace SoldaTor.UpdateHost.Services;

internal interface IInstallManifestVerifier
{
    Task<IReadOnlyList<string>> VerifyAsync(
        InstallManifest manifest,
        string installationRoot,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken = default);
}
