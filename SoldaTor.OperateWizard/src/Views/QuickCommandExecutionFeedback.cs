/*
 * Handles a quick command result, returning a bool and feedback text through the out parameter.
 */
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Views;

public delegate bool QuickCommandExecutionHandler(
    QuickCommandResult result,
    out string feedback);
