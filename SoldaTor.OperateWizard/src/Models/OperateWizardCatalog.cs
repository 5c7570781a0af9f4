/*
 * Immutable result of loading the operate wizard setup. It carries the categories, layout
 * defaults, toolbar and keyboard option sets, an enhanced-navigation flag and a list of error
 * messages.
 */
using SoldaTor.OperateWizard.Configuration;

namespace SoldaTor.OperateWizard.Models;

public sealed class OperateWizardCatalog
{
    public OperateWizardCatalog(
        IReadOnlyList<CategoryModel> categories,
        OperateWizardLayoutDefaults defaults,
        bool enhancedNavigationAvailable,
        IReadOnlyList<string> errors,
        OperateWizardGroupToolbarOptions? groupToolbarOptions = null,
        OperateWizardKeyboardNavigationOptions? keyboardNavigation = null)
    {
        Categories = categories;
        Defaults = defaults;
        EnhancedNavigationAvailable = enhancedNavigationAvailable;
        Errors = errors;
        // A missing option object falls back to a default-constructed instance, so neither option
        // property is ever null.
        GroupToolbarOptions = groupToolbarOptions ?? new OperateWizardGroupToolbarOptions();
        // Keyboard options, whether supplied or defaulted, are always passed through GetValidated
        // before being stored.
        KeyboardNavigation = (keyboardNavigation ?? new OperateWizardKeyboardNavigationOptions()).GetValidated();
    }

    public IReadOnlyList<CategoryModel> Categories { get; }
    public OperateWizardLayoutDefaults Defaults { get; }
    public OperateWizardGroupToolbarOptions GroupToolbarOptions { get; }
    public OperateWizardKeyboardNavigationOptions KeyboardNavigation { get; }
    public bool EnhancedNavigationAvailable { get; }
    public IReadOnlyList<string> Errors { get; }
}
