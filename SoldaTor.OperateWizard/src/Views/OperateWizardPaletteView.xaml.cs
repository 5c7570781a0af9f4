/*
 * Handler for a quick command result. It returns a bool and must set feedback before returning.
 */
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Views;

public delegate bool QuickCommandExecutionHandler(
    QuickCommandResult result,
    out string feedback
);
