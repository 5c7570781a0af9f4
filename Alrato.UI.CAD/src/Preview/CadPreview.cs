/*
 * Enums for which space a preview shows and for the states a preview moves through, from empty to
 * disposed.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Alrato.UI.CAD.TextStyles;

namespace Alrato.UI.CAD.Preview;

public enum CadPreviewSpace { ModelSpace, CurrentSpace }

public enum CadPreviewState { Empty, Loading, Ready, Failed, Disposed }
