/*
 * Production clock that reads DateTime.UtcNow on every access; the private constructor leaves
 * Instance as the only object.
 */
using System;

namespace SoldaTor.OperateWizard.Abstractions;

public sealed class SystemOperateWizardClock : IOperateWizardClock
{
    private SystemOperateWizardClock()
    {
    }

    public static readonly SystemOperateWizardClock Instance =
        new SystemOperateWizardClock();

    public DateTime UtcNow => DateTime.UtcNow;
}
