/*
 * Event data carrying the previous and the newly applied theme variant.
 */
using System;

namespace Alrato.UI.Wpf.Theming;
public sealed class ThemeChangedEventArgs : EventArgs
{
    public ThemeChangedEventArgs(ThemeVariant previous, ThemeVariant current)
    {
        Previous = previous;
        Current = current;
    }
    public ThemeVariant Previous { get; }
    public ThemeVariant Current { get; }
}
