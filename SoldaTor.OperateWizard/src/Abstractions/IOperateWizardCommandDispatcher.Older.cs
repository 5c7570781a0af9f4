/*
 * Dispatches a command by id and returns a result; requireIdle defaults to false.
 */
namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardCommandDispatcher
{
    CommandDispatchResult Dispatch(string commandId, bool requireIdle = false);
}
