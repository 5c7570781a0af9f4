/*
 * Supplies the current UTC time; the single shared instance returns DateTime.UtcNow on each read.
 */
namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardClock
{
    DateTime UtcNow { get; }
}

public sealed class SystemOperateWizardClock : IOperateWizardClock
{
    public static readonly SystemOperateWizardClock Instance = new();

    private SystemOperateWizardClock()
    {
    }

    public DateTime UtcNow => DateTime.UtcNow;
}
