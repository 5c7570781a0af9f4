/*
 * Hatch pattern type enum, plus a provider contract that returns the available hatch pattern items
 * as a read-only list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alrato.UI.CAD.Hatch;

public enum CadHatchPatternType { Solid, Predefined, Custom }

public interface ICadHatchPatternProvider
{
    IReadOnlyList<CadHatchPatternItem> GetHatchPatterns();
}
