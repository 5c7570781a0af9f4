/*
 * Carries the theme in effect before and after a change, fixed in the constructor and exposed
 * through get-only properties.
 */
using System;

namespace SoldaTor.UI.Wpf.Theming;

/// <summary>主題變更事件資料。</summary>
public sealed class LtThemeChangedEventArgs : EventArgs
{
    /// <summary>建立主題變更事件資料。</summary>
    /// <param name="previous">變更前主題。</param>
    /// <param name="current">變更後主題。</param>
    public LtThemeChangedEventArgs(LtThemeVariant previous, LtThemeVariant current)
    {
        // The constructor does not compare the two values, so Previous may equal Current.
        Previous = previous;
        Current = current;
    }

    /// <summary>變更前主題。</summary>
    public LtThemeVariant Previous { get; }

    /// <summary>變更後主題。</summary>
    public LtThemeVariant Current { get; }
}
