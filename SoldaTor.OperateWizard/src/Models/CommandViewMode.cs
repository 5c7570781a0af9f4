/*
 * Two command layouts. List is zero, the default value.
 */
namespace SoldaTor.OperateWizard.Models;

public enum CommandViewMode
{
    List,
    Grid
}
