/*
 * Starts a viewport pick in a given mode with a prompt and an optional owner. The result comes
 * through the completed callback, not a return value.
 */
using System;
using System.Windows;
using Alrato.UI.CAD.Values;

namespace Alrato.UI.CAD.Pickers;

public interface ICadViewportPicker
{
    void BeginPick(CadPickMode mode, string prompt, Window? owner, Func<bool> isTargetValid, Action<CadPickerResult<CadViewportPickValue>> completed);
}
