/*
 * Names the two kinds of quantity a unit value can hold: distance and angle.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Alrato.UI.CAD.DataGrid;

public enum CadUnitQuantity { Distance, Angle }
