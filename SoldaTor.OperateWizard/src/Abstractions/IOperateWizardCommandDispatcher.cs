/*
 * Runs a command by id, optionally only when idle.
 */
namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardCommandDispatcher
{
    CommandDispatchResult Dispatch(string commandId, bool requireIdle = false);
}
