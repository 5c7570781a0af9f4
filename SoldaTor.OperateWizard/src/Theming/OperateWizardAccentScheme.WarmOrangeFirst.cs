/*
 * Accent colour schemes, with WarmOrange as the zero default value.
 */
using System.Windows;

namespace SoldaTor.OperateWizard.Theming;

internal enum OperateWizardAccentScheme
{
    WarmOrange = 0,
    ProfessionalBlue = 1,
    Teal = 2,
    NeutralGray = 3
}
