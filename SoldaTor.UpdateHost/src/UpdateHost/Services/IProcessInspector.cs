/*
 * Declares client process handling: opening it from the request, waiting for exit with a timeout,
 * listing blockers and starting the client with error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using SoldaTor.Update.Contracts;

namespace SoldaTor.UpdateHost.Services;

internal interface IProcessInspector
{
    Process OpenAndValidateClient(UpdateApplyRequest request);

    Task<bool> WaitForExitAsync(Process process, TimeSpan timeout);

    IReadOnlyList<BlockingProcess> FindBlockers();

    bool TryStartClient(string executablePath, out string error);
}
