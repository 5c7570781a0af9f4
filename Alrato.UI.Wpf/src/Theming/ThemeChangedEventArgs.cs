using System;

namespace Alrato.UI.Wpf.Theming;

/// <summary>
/// Notifies interested presentation code that the active FsLib theme has changed.
/// </summary>
public sealed class ThemeChangedEventArgs : EventArgs
{
    /// <summary>
    /// As raised by ThemeService, previous and current always differ.
    /// </summary>
    public ThemeChangedEventArgs(ThemeVariant previous, ThemeVariant current)
    {
        Previous = previous;
        Current = current;
    }

    /// <summary>
    /// The theme that was active before the change notification.
    /// </summary>
    public ThemeVariant Previous { get; }

    /// <summary>
    /// The theme that became active.
    /// </summary>
    public ThemeVariant Current { get; }
}
