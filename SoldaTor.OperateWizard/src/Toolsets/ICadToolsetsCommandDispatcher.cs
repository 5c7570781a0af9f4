/*
 * Dispatches a toolset tool by id and returns the shared dispatch result type.
 */
using SoldaTor.OperateWizard.Abstractions;

namespace SoldaTor.OperateWizard.Toolsets;

public interface ICadToolsetsCommandDispatcher
{
    CommandDispatchResult Dispatch(string toolId);
}
