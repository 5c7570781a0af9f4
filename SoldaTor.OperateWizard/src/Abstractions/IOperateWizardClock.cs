/*
 * Supplies the current UTC time through an interface that other clocks can implement.
 */
using System;

namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardClock
{
    DateTime UtcNow { get; }
}
