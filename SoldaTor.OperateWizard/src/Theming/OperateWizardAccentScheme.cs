/*
 * Internal accent schemes, numbered zero to four in declared order.
 */
namespace SoldaTor.OperateWizard.Theming;

internal enum OperateWizardAccentScheme
{
    ProfessionalBlue,
    Teal,
    Iris,
    PeachBlossom,
    SteelGray
}
