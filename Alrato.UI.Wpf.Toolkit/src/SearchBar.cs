/*
 * A text box that turns its text into a search: Enter without Alt, the template's search button,
 * the public Search method and, in real-time mode, each actual text change all lead to
 * PerformSearch. PerformSearch checks the command's CanExecute, raises the bubbling SearchStarted
 * event with the current text, then executes Command. CanExecuteSearch and the search button's
 * IsEnabled mirror that CanExecute result. They are refreshed when Command, CommandParameter or
 * CommandTarget change, when the command raises CanExecuteChanged, and on
 * CommandManager.RequerySuggested while loaded. Real-time searches are held back until Loaded and
 * while a template is being applied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Alrato.UI.Wpf.Toolkit;

[TemplatePart(Name = PartSearchButton, Type = typeof(ButtonBase))]
[TemplatePart(Name = PartClearButton, Type = typeof(ButtonBase))]
public class SearchBar : TextBox, ICommandSource
{
    public const string PartSearchButton = "PART_SearchButton";
    public const string PartClearButton = "PART_ClearButton";

    /// <summary>
    /// Template parts found in OnApplyTemplate; either stays null when the template lacks it, and
    /// clicks and enabling for it are then skipped.
    /// </summary>
    private ButtonBase? _searchButton;
    private ButtonBase? _clearButton;
    /// <summary>
    /// Set by OnLoaded and cleared by OnUnloaded; OnTextChanged skips real-time searches while it
    /// is false.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// True only inside OnApplyTemplate, so text changes raised while the template is applied start
    /// no real-time search.
    /// </summary>
    private bool _isTemplateApplying;
    /// <summary>
    /// Baseline for real-time search: a text change searches only when the text differs ordinally
    /// from it. With baseline "ab", typing "c" searches and stores "abc".
    /// </summary>
    private string? _lastRealTimeText;

    public static readonly DependencyProperty IsRealTimeProperty =
        DependencyProperty.Register(nameof(IsRealTime), typeof(bool), typeof(SearchBar),
            new FrameworkPropertyMetadata(false, OnIsRealTimeChanged));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SearchBar),
            new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShowClearButtonProperty =
        DependencyProperty.Register(nameof(ShowClearButton), typeof(bool), typeof(SearchBar),
            new FrameworkPropertyMetadata(true));

    /// <summary>
    /// Read-only to callers; only UpdateHasText writes it, through the key.
    /// </summary>
    private static readonly DependencyPropertyKey HasTextPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasText), typeof(bool), typeof(SearchBar),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty HasTextProperty = HasTextPropertyKey.DependencyProperty;

    /// <summary>
    /// Defaults to true, which is also the value UpdateCanExecuteSearch sets when no Command is
    /// set.
    /// </summary>
    private static readonly DependencyPropertyKey CanExecuteSearchPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(CanExecuteSearch), typeof(bool), typeof(SearchBar),
            new FrameworkPropertyMetadata(true));

    public static readonly DependencyProperty CanExecuteSearchProperty = CanExecuteSearchPropertyKey.DependencyProperty;

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(SearchBar),
            new FrameworkPropertyMetadata(null, OnCommandChanged));

    /// <summary>
    /// Both parameter and target feed CanExecute, so changing either re-queries it.
    /// </summary>
    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(SearchBar),
            new FrameworkPropertyMetadata(null, (d, _) => ((SearchBar)d).UpdateCanExecuteSearch()));

    public static readonly DependencyProperty CommandTargetProperty =
        DependencyProperty.Register(nameof(CommandTarget), typeof(IInputElement), typeof(SearchBar),
            new FrameworkPropertyMetadata(null, (d, _) => ((SearchBar)d).UpdateCanExecuteSearch()));

    /// <summary>
    /// Bubbles, so an ancestor can handle searches from several bars in one place.
    /// </summary>
    public static readonly RoutedEvent SearchStartedEvent =
        EventManager.RegisterRoutedEvent(nameof(SearchStarted), RoutingStrategy.Bubble,
            typeof(EventHandler<SearchStartedEventArgs>), typeof(SearchBar));

    static SearchBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchBar),
            new FrameworkPropertyMetadata(typeof(SearchBar)));
    }

    public SearchBar()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public bool IsRealTime
    {
        get => (bool)GetValue(IsRealTimeProperty);
        set => SetValue(IsRealTimeProperty, value);
    }

    /// <summary>
    /// Switching real-time on records the current text as the baseline, so existing text does not
    /// search until it actually changes; switching off leaves the baseline as it is.
    /// </summary>
    private static void OnIsRealTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (SearchBar)d;
        if ((bool)e.NewValue)
        {
            control._lastRealTimeText = control.Text ?? string.Empty;
        }
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public bool ShowClearButton
    {
        get => (bool)GetValue(ShowClearButtonProperty);
        set => SetValue(ShowClearButtonProperty, value);
    }

    public bool HasText => (bool)GetValue(HasTextProperty);

    public bool CanExecuteSearch => (bool)GetValue(CanExecuteSearchProperty);

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>
    /// Moves the CanExecuteChanged subscription from the old command to the new one through the
    /// weak-event manager, then re-evaluates at once so the state matches the new command.
    /// </summary>
    private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (SearchBar)d;
        if (e.OldValue is ICommand oldCommand)
        {
            CanExecuteChangedEventManager.RemoveHandler(oldCommand, control.OnCanExecuteChanged);
        }

        if (e.NewValue is ICommand newCommand)
        {
            CanExecuteChangedEventManager.AddHandler(newCommand, control.OnCanExecuteChanged);
        }

        control.UpdateCanExecuteSearch();
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public IInputElement? CommandTarget
    {
        get => (IInputElement?)GetValue(CommandTargetProperty);
        set => SetValue(CommandTargetProperty, value);
    }

    private void OnCanExecuteChanged(object? sender, EventArgs e)
    {
        UpdateCanExecuteSearch();
    }

    /// <summary>
    /// Routed commands are queried against CommandTarget, or the bar itself when none is set, as
    /// they need an element to route from; plain commands get only the parameter.
    /// </summary>
    public void UpdateCanExecuteSearch()
    {
        var canExecute = true;
        if (Command != null)
        {
            if (Command is RoutedCommand routedCommand)
            {
                canExecute = routedCommand.CanExecute(CommandParameter, CommandTarget ?? this);
            }
            else
            {
                canExecute = Command.CanExecute(CommandParameter);
            }
        }

        SetValue(CanExecuteSearchPropertyKey, canExecute);
        if (_searchButton != null)
        {
            _searchButton.IsEnabled = canExecute;
        }
    }

    public event EventHandler<SearchStartedEventArgs>? SearchStarted
    {
        add => AddHandler(SearchStartedEvent, value);
        remove => RemoveHandler(SearchStartedEvent, value);
    }

    /// <summary>
    /// Resets the baseline so text set while unloaded does not fire a real-time search later, and
    /// subscribes to RequerySuggested, which OnUnloaded removes again.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        _lastRealTimeText = Text ?? string.Empty;
        CommandManager.RequerySuggested += OnRequerySuggested;
        UpdateCanExecuteSearch();
        UpdateHasText();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = false;
        CommandManager.RequerySuggested -= OnRequerySuggested;
    }

    private void OnRequerySuggested(object? sender, EventArgs e)
    {
        UpdateCanExecuteSearch();
    }

    /// <summary>
    /// The flag is cleared in finally so an exception cannot leave real-time search blocked. Click
    /// handlers are detached from the previous parts before re-fetching, so reapplying a template
    /// leaves no handlers on old buttons.
    /// </summary>
    public override void OnApplyTemplate()
    {
        _isTemplateApplying = true;
        try
        {
            base.OnApplyTemplate();

            if (_searchButton != null)
            {
                _searchButton.Click -= OnSearchButtonClick;
            }

            if (_clearButton != null)
            {
                _clearButton.Click -= OnClearButtonClick;
            }

            _searchButton = GetTemplateChild(PartSearchButton) as ButtonBase;
            if (_searchButton != null)
            {
                _searchButton.Click += OnSearchButtonClick;
            }

            _clearButton = GetTemplateChild(PartClearButton) as ButtonBase;
            if (_clearButton != null)
            {
                _clearButton.Click += OnClearButtonClick;
            }

            UpdateCanExecuteSearch();
            UpdateHasText();
        }
        finally
        {
            _isTemplateApplying = false;
        }
    }

    /// <summary>
    /// HasText is updated on every change, even before loading; only the search is gated.
    /// </summary>
    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        UpdateHasText();

        if (_isTemplateApplying || !_isLoaded)
        {
            return;
        }

        if (IsRealTime)
        {
            var currentText = Text ?? string.Empty;
            if (!string.Equals(currentText, _lastRealTimeText, StringComparison.Ordinal))
            {
                _lastRealTimeText = currentText;
                PerformSearch();
            }
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Keys consumed by IME or dead-key composition are ignored, so an Enter that confirms a
        // composition does not search.
        if (e.Key == Key.ImeProcessed || e.Key == Key.DeadCharProcessed)
        {
            return;
        }

        // Enter without Alt is marked handled and searches once; auto-repeats from a held key are
        // swallowed without searching.
        if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
        {
            e.Handled = true;
            if (!e.IsRepeat)
            {
                PerformSearch();
            }
        }
    }

    public void Search()
    {
        PerformSearch();
    }

    /// <summary>
    /// Hides rather than overrides TextBox.Clear, so a call through a TextBox reference gets the
    /// base behaviour. This version does nothing when read-only or disabled, and focuses the box
    /// after clearing.
    /// </summary>
    public new void Clear()
    {
        if (IsReadOnly || !IsEnabled)
        {
            return;
        }

        base.Clear();
        Focus();
    }

    private void OnSearchButtonClick(object sender, RoutedEventArgs e)
    {
        PerformSearch();
    }

    private void OnClearButtonClick(object sender, RoutedEventArgs e)
    {
        Clear();
    }

    /// <summary>
    /// A command whose CanExecute is false stops the search before SearchStarted is raised; with no
    /// command the event is still raised and nothing is executed.
    /// </summary>
    private void PerformSearch()
    {
        if (Command != null)
        {
            if (Command is RoutedCommand routedCommand)
            {
                if (!routedCommand.CanExecute(CommandParameter, CommandTarget ?? this))
                {
                    return;
                }
            }
            else if (!Command.CanExecute(CommandParameter))
            {
                return;
            }
        }

        // The event carries the text as it was when the search started, with null turned into an
        // empty string.
        var query = Text ?? string.Empty;
        RaiseEvent(new SearchStartedEventArgs(SearchStartedEvent, this, query));

        // Command, parameter and target are read again after the event, so changes a SearchStarted
        // handler makes take effect, and CanExecute is checked a second time before executing.
        var commandToInvoke = Command;
        var commandParameter = CommandParameter;
        var commandTarget = CommandTarget ?? this;

        if (commandToInvoke is RoutedCommand routedCommandInvoke)
        {
            if (routedCommandInvoke.CanExecute(commandParameter, commandTarget))
            {
                routedCommandInvoke.Execute(commandParameter, commandTarget);
            }

            return;
        }

        if (commandToInvoke != null && commandToInvoke.CanExecute(commandParameter))
        {
            commandToInvoke.Execute(commandParameter);
        }
    }

    private void UpdateHasText()
    {
        SetValue(HasTextPropertyKey, !string.IsNullOrEmpty(Text));
    }
}

/// <summary>
/// Arguments for SearchStarted; Query is never null, as a null query becomes an empty string.
/// </summary>
public sealed class SearchStartedEventArgs : RoutedEventArgs
{
    public SearchStartedEventArgs(RoutedEvent routedEvent, object source, string query)
        : base(routedEvent, source)
    {
        Query = query ?? string.Empty;
    }

    public string Query { get; }
}
