/*
 * Gives each window one helper that closes it on an unhandled Escape key. Once the window closes,
 * the helper unhooks itself and calls an optional focus-restoring callback.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace SoldaTor.CAD.Kit.UI;

internal sealed class WindowInputLifecycle
{
    private static readonly ConditionalWeakTable<Window, WindowInputLifecycle> Instances = new ConditionalWeakTable<Window, WindowInputLifecycle>();
    private readonly Window _window;
    private Action<Window> _restoreFocus;

    private WindowInputLifecycle(Window window)
    {
        _window = window;
        window.KeyDown += OnKeyDown;
        window.Closed += OnClosed;
    }

    internal static void Attach(Window window, Action<Window> restoreFocus = null)
    {
        // GetValue creates at most one helper per window, so repeated Attach calls never subscribe
        // twice. A later non-null restoreFocus replaces the earlier one, while a null value keeps
        // it.
        var lifecycle = Instances.GetValue(window, value => new WindowInputLifecycle(value));
        if (restoreFocus != null)
        {
            lifecycle._restoreFocus = restoreFocus;
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        // An Escape key that a focused control has already handled is left alone.
        if (args.Key != Key.Escape || args.Handled)
        {
            return;
        }

        args.Handled = true;
        _window.Close();
    }

    private void OnClosed(object sender, EventArgs args)
    {
        _window.KeyDown -= OnKeyDown;
        _window.Closed -= OnClosed;
        Instances.Remove(_window);
        _restoreFocus?.Invoke(_window);
    }
}
