/*
 * Holds the shared state of the operate wizard view model: command lists, session and service
 * references, shortcut-capture state and theme brushes that the other parts of this partial class
 * read and write. Colours and sizes are CommunityToolkit observable properties, so bindings
 * refresh when they change, and FontSize and RowHeight also raise notifications for the sizes that
 * depend on them. Setting ViewStatusChanged to a new value re-applies the view status through
 * LoadViewStatus. Dispose releases runtime subscriptions and then the flattening toolbar service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using FsLib.Utils;
using SoldaTor.Modals;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.Services;
using Microsoft.Win32;
using Window = System.Windows.Window;

namespace SoldaTor.OperateWizard.ViewModels;

public partial class OperateWizardViewModel : ObservableObject, IDisposable
{
    private readonly List<CommandItemModel> _allCommands = [];
    private readonly HashSet<CommandItemModel> _groupedCommands = [];
    /// <summary>
    /// Values are nullable, so a command can be a key here and still have no group index.
    /// </summary>
    private readonly Dictionary<CommandItemModel, int?> _numberedGroupIndexes = [];
    /// <summary>
    /// Subscriptions gathered here are handed to ReleaseRuntimeSubscriptions when Dispose runs.
    /// </summary>
    private readonly List<IDisposable> _runtimeSubscriptions = [];
    /// <summary>
    /// A set, so each sequence number is held at most once and adding a duplicate has no effect.
    /// </summary>
    private readonly HashSet<int> _recentExecutionSequences = [];
    private readonly ManagementTableMetadataService _metadataService = new();
    /// <summary>
    /// Built with the application's base directory, not the process's current working directory.
    /// </summary>
    private readonly ApplicationSettingsService _applicationSettingsService =
        new(AppDomain.CurrentDomain.BaseDirectory);
    private readonly IClock? _clock;
    private readonly int _explicitPeriodicSaveIntervalMs;
    private readonly int _effectivePeriodicSaveIntervalMs;
    private readonly Func<ApplicationSettingsService, ApplicationSettings, int>? _saveApplicationSettings;
    private Window? _view;
    private IManagementSession? _session;
    private FlatteningToolbarService? _flatteningToolbarService;
    private ManagementSessionHost? _sessionHost;
    private ISelectionProvider? _selectionProvider;
    private IInteractionService? _interactionService;
    /// <summary>
    /// Starts as the non-empty marker "not-loaded", so the fingerprint has a value before any
    /// session is loaded.
    /// </summary>
    private string _sessionFingerprint = "not-loaded";
    private bool _currentSessionDegraded;
    private bool _applicationSettingsInitialized;
    private readonly double _normalWidth;
    private readonly int _minCategoryWidth;
    private readonly int _maxCategoryWidth;
    private bool _shortcutSuspended;
    private ActionItemModel? _capturingShortcutCommand;
    private KeyboardShortcutBinding? _capturingShortcutPreview;
    private PendingShortcutOverride? _pendingShortcutOverride;
    private CommandItemModel? _currentCommand;
    private string? _currentCommandTableName;
    private IReadOnlyList<ListItemModel> _currentShortcuts = [];
    private CancellationTokenSource? _loadCancellationSource;
    private TransientNotificationService? _notificationService;
    private EventHandler<AppearanceChangedEventArgs>? _appearanceChangedHandler;

    /// <summary>
    /// Backing field for ViewStatusChanged; written only through that setter, so LoadViewStatus
    /// runs on every change.
    /// </summary>
    private bool _viewStatusChanged;

    public bool ViewStatusChanged
    {
        get
        {
            return _viewStatusChanged;
        }
        set
        {
            // Assigning the current value returns early, so setting true twice calls
            // LoadViewStatus once.
            if (value == _viewStatusChanged)
                return;
            _viewStatusChanged = value;
            // The field is updated first, so LoadViewStatus and the getter both see the new value
            // during the call.
            LoadViewStatus(_viewStatusChanged);
        }
    }

    /// <summary>
    /// Brushes start as null behind default!, which only silences nullable warnings; each holds
    /// null until it is assigned.
    /// </summary>
    [ObservableProperty] public partial SolidColorBrush MenuGroupHeaderExpandedBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuGroupHeaderHoverBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuGroupHeaderForeground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuGroupHeaderAccentBrush { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuRecentCommandBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuRecentCommandForeground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuRecentCommandMarker { get; set; } = default!;

    [ObservableProperty] public partial bool RecentCommandUsesLightIcons { get; set; }

    /// <summary>
    /// Changing FontSize also raises PropertyChanged for CategoryComboBoxWidth, GroupHeaderFontSize
    /// and EmptyStateFontSize, so bindings to those sizes refresh with it; the default is 16.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CategoryComboBoxWidth))]
    [NotifyPropertyChangedFor(nameof(GroupHeaderFontSize))]
    [NotifyPropertyChangedFor(nameof(EmptyStateFontSize))]
    public partial int FontSize { get; set; } = 16;

    /// <summary>
    /// Changing RowHeight raises PropertyChanged for the combo box width, the list button height,
    /// the item pitch and the separator height; the default is 17.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CategoryComboBoxWidth))]
    [NotifyPropertyChangedFor(nameof(ListCommandButtonHeightDip))]
    [NotifyPropertyChangedFor(nameof(ListItemVerticalPitchDip))]
    [NotifyPropertyChangedFor(nameof(ListSeparatorHeightDip))]
    public partial int RowHeight { get; set; } = 17;

    [ObservableProperty] public partial bool IsDarkTheme { get; set; }

    [ObservableProperty] public partial SolidColorBrush MenuBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush SurfaceBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuBorderBrush { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuTextForeground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuSecondaryTextForeground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuHeaderForeground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuAccentBrush { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuGroupBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuGroupExpandedBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuGroupHoverBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuControlHoverBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuControlPressedBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuItemHoverBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuItemHoverForeground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuItemSelectedBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuItemSelectedForeground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuDangerHoverBackground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuDangerHoverForeground { get; set; } = default!;

    [ObservableProperty] public partial SolidColorBrush MenuHoverBackground { get; set; } = default!;

    /// <summary>
    /// Starts as an empty collection rather than null, so bindings can enumerate it before any
    /// groups are added.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<GroupModel> Groups { get; set; } = [];

    public void Dispose()
    {
        // Subscriptions are released before the toolbar service is disposed.
        ReleaseRuntimeSubscriptions();
        _flatteningToolbarService?.Dispose();
        // Clearing the field means a second Dispose call skips the toolbar service through the
        // null-conditional call.
        _flatteningToolbarService = null;
        // Part of the standard dispose pattern; it tells the runtime not to run a finalizer for
        // this object.
        GC.SuppressFinalize(this);
    }
}
