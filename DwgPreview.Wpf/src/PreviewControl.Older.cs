/*
 * Shows a drawing from Source inside a WindowsFormsHost by building an AlbeDorPreviewSession and
 * placing its control in the host. Changes to Source, RuntimeDirectory or WorkspaceDirectory, and
 * the Loaded event, queue a reload on the dispatcher. ReloadAsync either loads at once or first
 * prepares a snapshot, through CoreConsoleRunner or an injected delegate, and then builds the
 * session from it. A generation counter and the preparing token source let newer loads, unloading,
 * closing and disposal make an in-flight preparation stale. Read-only dependency properties mirror
 * session state and session events are forwarded, all on the dispatcher thread checked by
 * CheckOwner.
 */
namespace DwgPreview.Wpf;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DwgPreview.AlbeDor;

public sealed class PreviewControl : System.Windows.Controls.UserControl, IDisposable
{
	/// <summary>
	/// Source, RuntimeDirectory and WorkspaceDirectory share OnInputChanged, so a change to any of
	/// them queues a reload.
	/// </summary>
	public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(nameof(Source), typeof(PreviewSource), typeof(PreviewControl), new PropertyMetadata(null, OnInputChanged));
	public static readonly DependencyProperty RuntimeDirectoryProperty = DependencyProperty.Register(nameof(RuntimeDirectory), typeof(string), typeof(PreviewControl), new PropertyMetadata(null, OnInputChanged));
	public static readonly DependencyProperty WorkspaceDirectoryProperty = DependencyProperty.Register(nameof(WorkspaceDirectory), typeof(string), typeof(PreviewControl), new PropertyMetadata(null, OnInputChanged));
	/// <summary>
	/// The validate callback rejects any color whose alpha is not 255, so WPF throws
	/// ArgumentException for a translucent background.
	/// </summary>
	public static readonly DependencyProperty ViewportBackgroundProperty = DependencyProperty.Register(nameof(ViewportBackground), typeof(Color), typeof(PreviewControl), new PropertyMetadata(Colors.White, OnViewportBackgroundChanged), value => ((Color)value).A == 255);
	/// <summary>
	/// These keys are the only way to set the read-only properties, which keeps their values under
	/// this class's control; the public DependencyProperty fields below expose them for binding.
	/// </summary>
	private static readonly DependencyPropertyKey StatusKey = DependencyProperty.RegisterReadOnly(nameof(Status), typeof(PreviewStatus), typeof(PreviewControl), new PropertyMetadata(PreviewStatus.Empty));
	private static readonly DependencyPropertyKey LastErrorKey = DependencyProperty.RegisterReadOnly(nameof(LastError), typeof(Exception), typeof(PreviewControl), new PropertyMetadata());
	private static readonly DependencyPropertyKey LoadMessageKey = DependencyProperty.RegisterReadOnly(nameof(LoadMessage), typeof(string), typeof(PreviewControl), new PropertyMetadata(string.Empty));
	private static readonly DependencyPropertyKey ActualEngineKey = DependencyProperty.RegisterReadOnly(nameof(ActualEngine), typeof(string), typeof(PreviewControl), new PropertyMetadata());
	private static readonly DependencyPropertyKey SupportsSourceAssociationKey = DependencyProperty.RegisterReadOnly(nameof(SupportsSourceAssociation), typeof(bool), typeof(PreviewControl), new PropertyMetadata(false));
	private static readonly DependencyPropertyKey SelectionKey = DependencyProperty.RegisterReadOnly(nameof(Selection), typeof(ViewportSelection), typeof(PreviewControl), new PropertyMetadata());
	private static readonly DependencyPropertyKey SelectedObjectsKey = DependencyProperty.RegisterReadOnly(nameof(SelectedObjects), typeof(PreviewObjectId[]), typeof(PreviewControl), new PropertyMetadata(Array.Empty<PreviewObjectId>()));
	private static readonly DependencyPropertyKey LayersKey = DependencyProperty.RegisterReadOnly(nameof(Layers), typeof(PreviewLayerInfo[]), typeof(PreviewControl), new PropertyMetadata(Array.Empty<PreviewLayerInfo>()));
	public static readonly DependencyProperty StatusProperty = StatusKey.DependencyProperty;
	public static readonly DependencyProperty LastErrorProperty = LastErrorKey.DependencyProperty;
	public static readonly DependencyProperty LoadMessageProperty = LoadMessageKey.DependencyProperty;
	public static readonly DependencyProperty ActualEngineProperty = ActualEngineKey.DependencyProperty;
	public static readonly DependencyProperty SupportsSourceAssociationProperty = SupportsSourceAssociationKey.DependencyProperty;
	public static readonly DependencyProperty SelectionProperty = SelectionKey.DependencyProperty;
	public static readonly DependencyProperty SelectedObjectsProperty = SelectedObjectsKey.DependencyProperty;
	public static readonly DependencyProperty LayersProperty = LayersKey.DependencyProperty;

	private readonly System.Windows.Forms.Integration.WindowsFormsHost host = new();
	/// <summary>
	/// Holds every preparation still being awaited, so CancelLoadAsync can wait for all of them,
	/// including ones already superseded.
	/// </summary>
	private readonly HashSet<Task> preparationTasks = [];
	private AlbeDorPreviewSession? session;
	/// <summary>
	/// A reload queued by QueueLoad; while it is still pending, further input changes add no second
	/// one, because it reads the current properties when it runs.
	/// </summary>
	private System.Windows.Threading.DispatcherOperation? pendingLoad;
	private bool disposed;
	/// <summary>
	/// True while a load is running; together with a null preparing it marks a synchronous load and
	/// blocks reentry.
	/// </summary>
	private bool applying;
	/// <summary>
	/// Set while a failed background change is rolled back, so the change callback does not react
	/// to its own rollback.
	/// </summary>
	private bool restoringAppearance;
	/// <summary>
	/// Token source of the async preparation now being awaited; null when none runs or once
	/// preparation has finished.
	/// </summary>
	private CancellationTokenSource? preparing;
	/// <summary>
	/// Incremented by each InvalidatePreparation; an async load compares the value it captured to
	/// learn whether it was superseded.
	/// </summary>
	private long loadGeneration;
	/// <summary>
	/// Runner that ReloadAsync creates when PrepareSnapshotAsync is null, kept so invalidation and
	/// CancelLoadAsync can dispose it mid-preparation.
	/// </summary>
	private CoreConsoleRunner? defaultReader;

	/// <summary>
	/// When set, replaces the default CoreConsoleRunner preparation of the snapshot.
	/// </summary>
	internal Func<DrawingSnapshot, IProgress<string>?, CancellationToken, Task>? PrepareSnapshotAsync { get; set; }
	/// <summary>
	/// Read each time ReloadAsync builds a default runner, so a change takes effect on the next
	/// load.
	/// </summary>
	public CoreConsoleOptions CoreConsole { get; set; } = CoreConsoleOptions.Resolve(null, null, 120);
	/// <summary>
	/// Snapshot directory chosen by the latest BeginLoad; it still answers SnapshotDirectory after
	/// a failed load leaves no session.
	/// </summary>
	private string? lastSnapshotDirectory;
	/// <summary>
	/// Context attached to exceptions; its Stage field advances as a load proceeds and is "empty"
	/// when nothing is open.
	/// </summary>
	private FailureContext failureContext = new(null, null, null, null, null, null, "empty", null, null, null);

	public PreviewSource? Source
	{
		get => (PreviewSource?)GetValue(SourceProperty);
		set => SetValue(SourceProperty, value);
	}

	public string? RuntimeDirectory
	{
		get => (string?)GetValue(RuntimeDirectoryProperty);
		set => SetValue(RuntimeDirectoryProperty, value);
	}

	public string? WorkspaceDirectory
	{
		get => (string?)GetValue(WorkspaceDirectoryProperty);
		set => SetValue(WorkspaceDirectoryProperty, value);
	}

	public Color ViewportBackground
	{
		get => (Color)GetValue(ViewportBackgroundProperty);
		set { CheckOwner(); SetValue(ViewportBackgroundProperty, value); }
	}

	public PreviewStatus Status => (PreviewStatus)GetValue(StatusProperty);
	public Exception? LastError => (Exception?)GetValue(LastErrorProperty);
	public string LoadMessage => (string)GetValue(LoadMessageProperty);
	public string? ActualEngine => (string?)GetValue(ActualEngineProperty);
	public bool SupportsSourceAssociation => (bool)GetValue(SupportsSourceAssociationProperty);
	public ViewportSelection? Selection => (ViewportSelection?)GetValue(SelectionProperty);
	/// <summary>
	/// Returns a copy so callers cannot change the array stored in the property.
	/// </summary>
	public PreviewObjectId[] SelectedObjects => [.. ((PreviewObjectId[])GetValue(SelectedObjectsProperty))];
	public PreviewLayerInfo[] Layers => [.. ((PreviewLayerInfo[])GetValue(LayersProperty))];
	/// <summary>
	/// With no session this falls back to the directory of the last load attempt.
	/// </summary>
	public string? SnapshotDirectory { get { CheckOwner(); return session?.SnapshotDirectory ?? lastSnapshotDirectory; } }
	internal FailureContext DiagnosticContext { get { CheckOwner(); return session?.DiagnosticContext ?? failureContext; } }
	public string? SourceFormat { get { CheckOwner(); return session?.SourceFormat; } }
	public string[] PreviewWarnings { get { CheckOwner(); return session?.PreviewWarnings ?? []; } }
	public string[] AssociationWarnings { get { CheckOwner(); return session?.AssociationWarnings ?? []; } }
	/// <summary>
	/// These read through Document, so they throw InvalidOperationException when no drawing is
	/// open.
	/// </summary>
	public WorldRectangle InitialBounds => Document.InitialBounds;
	public WorldRectangle CurrentBounds => Document.CurrentBounds;
	public System.Windows.Size ViewportPixelSize => new(Document.WidthPixels, Document.HeightPixels);
	public int ViewportDpi => Document.Dpi;
	public event Action<ViewportSelection>? SelectionChanged;
	public event Action<ViewportClick>? Clicked;
	public event Action<string, string>? Diagnostic;
	public event Action<PreviewObjectId[]>? ObjectSelectionChanged;
	public event Action<PreviewLayerInfo[]>? LayersChanged;

	public PreviewControl()
	{
		Content = host;
		HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
		VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
		// Loading the control starts a load; unloading releases the drawing.
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
	}

	private static void OnInputChanged(System.Windows.DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((PreviewControl)sender).QueueLoad();

	private static void OnViewportBackgroundChanged(System.Windows.DependencyObject sender, DependencyPropertyChangedEventArgs args)
	{
		var control = (PreviewControl)sender;
		// Ignores the rollback made below so it cannot recurse.
		if (control.restoringAppearance) return;
		control.CheckOwner();
		// Without a session only the property changes; BeginLoad and ReloadAsync read it into the
		// next request.
		if (control.session is null) return;
		try
		{
			control.session.BackgroundColor = ToDrawingColor((Color)args.NewValue);
			control.SetValue(LastErrorKey, null);
		}
		catch (Exception ex)
		{
			// If the session refuses the color, the property is put back to the old value so it
			// keeps matching the viewport, and the error goes to LastError instead of being
			// thrown.
			FailureContext.Attach(ex, control.DiagnosticContext with { Stage = "background_update" });
			control.restoringAppearance = true;
			try { control.SetCurrentValue(ViewportBackgroundProperty, args.OldValue); }
			finally { control.restoringAppearance = false; }
			control.SetValue(LastErrorKey, ex);
		}
	}

	private static System.Drawing.Color ToDrawingColor(Color value) => System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B);

	private void OnLoaded(object sender, RoutedEventArgs args) => QueueLoad();

	private void QueueLoad()
	{
		// Pending preparation is invalidated even when no new load gets queued, so any input
		// change cancels work on old inputs.
		InvalidatePreparation();
		if (disposed || !IsLoaded || pendingLoad?.Status == System.Windows.Threading.DispatcherOperationStatus.Pending) return;
		pendingLoad = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(async () =>
		{
			// Cleared before awaiting so input changes made during the load can queue another one.
			pendingLoad = null;
			// ReloadAsync already records failures in LastError and Status; the catch keeps the
			// async void lambda from raising them on the dispatcher.
			try { await ReloadAsync(); }
			catch (Exception) { }
		}));
	}

	/// <summary>
	/// Loads synchronously; used directly and by ReloadAsync when the source needs no core console
	/// step.
	/// </summary>
	public void Reload()
	{
		CheckOwner();
		if (!IsLoaded) throw new InvalidOperationException("预览控件必须加入已加载的 WPF 视图后才能打开图纸。");
		// Reentry is refused only during a synchronous load; a running async preparation is
		// instead superseded by InvalidatePreparation.
		if (applying && preparing is null) throw new InvalidOperationException("预览正在加载，不能重入加载操作。");
		InvalidatePreparation();
		// This call does the load itself, so a queued one is dropped.
		pendingLoad?.Abort();
		pendingLoad = null;
		applying = true;
		SetValue(LastErrorKey, null);
		try
		{
			var request = BeginLoad();
			// BeginLoad returns null for a null Source after setting Status to Empty, leaving no
			// session.
			if (request is not null) AttachSession(AlbeDorPreviewSession.Load(request));
		}
		catch (Exception ex)
		{
			// Takes the richer context from the exception when present, releases any partial
			// document under PreserveSecondary named PreviewCleanupError, then records and
			// rethrows ex.
			FailureContext.Attach(ex, failureContext);
			failureContext = FailureContext.From(ex) ?? failureContext;
			HostFailureDiagnostics.PreserveSecondary(ex, "PreviewCleanupError", ReleaseDocument);
			SetValue(LastErrorKey, ex);
			SetValue(StatusKey, PreviewStatus.Failed);
			throw;
		}
		finally { applying = false; }
	}

	public async Task ReloadAsync()
	{
		CheckOwner();
		// Only sources that need the core console take the snapshot preparation route below.
		if (!AlbeDorPreviewSession.NeedsCoreConsole(Source?.Path, Source?.PreferredEngine))
		{
			Reload();
			return;
		}
		if (!IsLoaded) throw new InvalidOperationException("预览控件必须加入已加载的 WPF 视图后才能打开图纸。");
		if (applying && preparing is null) throw new InvalidOperationException("预览正在加载，不能重入加载操作。");
		InvalidatePreparation();
		pendingLoad?.Abort();
		pendingLoad = null;
		// Captured after InvalidatePreparation has incremented the counter, so this value
		// identifies this load.
		var generation = loadGeneration;
		// The using declaration disposes the source after the finally block below, which has
		// already dropped it from preparing.
		using var cancellation = new CancellationTokenSource();
		preparing = cancellation;
		applying = true;
		CoreConsoleRunner? reader = null;
		Task? preparationTask = null;
		SetValue(LastErrorKey, null);
		try
		{
			var request = BeginLoad();
			if (request is null) return;
			var snapshot = DrawingSnapshot.Create(request.SourcePath, request.SnapshotDirectory, request.ExpectedSourceSha256);
			failureContext = failureContext with { SourceSha256 = snapshot.Sha256, Stage = "core_console_extract" };
			// Progress created on the dispatcher thread reports there; messages from a superseded
			// or cancelled load are ignored so they cannot overwrite newer state.
			var progress = new Progress<string>(message =>
			{
				if (!disposed && generation == loadGeneration && Status == PreviewStatus.Loading && ReferenceEquals(preparing, cancellation) && !cancellation.IsCancellationRequested)
					SetValue(LoadMessageKey, message);
			});
			var prepare = PrepareSnapshotAsync;
			if (prepare is not null) preparationTask = prepare(snapshot, progress, cancellation.Token);
			else
			{
				// Stored in defaultReader so invalidation elsewhere can dispose the runner while
				// preparation is awaited.
				defaultReader = reader = new CoreConsoleRunner(CoreConsole);
				preparationTask = reader.PrepareAsync(snapshot, progress, cancellation.Token);
			}
			preparationTasks.Add(preparationTask);
			await preparationTask;
			// A superseded or cancelled load returns quietly; the newer operation owns Status and
			// LoadMessage.
			if (disposed || !IsLoaded || generation != loadGeneration || cancellation.IsCancellationRequested) return;
			// Once preparing is null, CancelLoad no longer reaches this load and reentry checks
			// treat it as a synchronous one.
			preparing = null;
			failureContext = failureContext with { Stage = "core_console_build_model" };
			// Background is read again because it may have changed while preparation ran.
			AttachSession(AlbeDorPreviewSession.LoadPrepared(request with { BackgroundColor = ToDrawingColor(ViewportBackground) }, snapshot));
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
		{
			if (!disposed && generation == loadGeneration)
			{
				SetValue(StatusKey, PreviewStatus.Empty);
				SetValue(LoadMessageKey, "已取消提取。");
			}
		}
		catch (Exception ex)
		{
			// Failures of a superseded load are swallowed; those of the current load are recorded
			// and rethrown.
			if (!disposed && generation == loadGeneration)
			{
				FailureContext.Attach(ex, failureContext);
				failureContext = FailureContext.From(ex) ?? failureContext;
				HostFailureDiagnostics.PreserveSecondary(ex, "PreviewCleanupError", ReleaseDocument);
				SetValue(LastErrorKey, ex);
				SetValue(StatusKey, PreviewStatus.Failed);
				throw;
			}
		}
		finally
		{
			if (preparationTask is not null) preparationTasks.Remove(preparationTask);
			reader?.Dispose();
			// Clears defaultReader only if it still holds this load's runner, not one created by a
			// newer load.
			if (ReferenceEquals(defaultReader, reader)) defaultReader = null;
			if (ReferenceEquals(preparing, cancellation)) preparing = null;
			// A newer load may have set applying, so only the current load resets it.
			if (generation == loadGeneration) applying = false;
		}
	}

	/// <summary>
	/// Cancels just the token and leaves the generation unchanged, so ReloadAsync reports the
	/// cancellation; a synchronous load or finished preparation is unaffected.
	/// </summary>
	public void CancelLoad()
	{
		CheckOwner();
		preparing?.Cancel();
	}

	/// <summary>
	/// Besides cancelling, disposes the runner and waits for all preparations; cancellation
	/// exceptions are swallowed and other failures propagate.
	/// </summary>
	public async Task CancelLoadAsync()
	{
		CheckOwner();
		CancelLoad();
		defaultReader?.Dispose();
		// A copy is awaited because each load's finally block removes its task from the set.
		try { await Task.WhenAll([.. preparationTasks]); }
		catch (OperationCanceledException) { }
	}

	/// <summary>
	/// Marks all running preparations stale; resetting applying lets a new load start without
	/// waiting for the old one to unwind.
	/// </summary>
	private void InvalidatePreparation()
	{
		loadGeneration++;
		if (preparing is not null)
		{
			preparing.Cancel();
			applying = false;
		}
		defaultReader?.Dispose();
	}

	private PreviewRequest? BeginLoad()
	{
		var source = Source;
		// The previous drawing is released first, so a load that fails later leaves nothing shown.
		ReleaseDocument();
		lastSnapshotDirectory = null;
		SetValue(LoadMessageKey, string.Empty);
		failureContext = new(source?.Path, null, null, RuntimeDirectory, source?.PreferredEngine, null, source is null ? "empty" : "runtime_resolve", null, null, null);
		if (source is null)
		{
			SetValue(StatusKey, PreviewStatus.Empty);
			return null;
		}
		SetValue(StatusKey, PreviewStatus.Loading);
		// Resolves the runtime folder from the application base, the property and an environment
		// variable, then initializes it before any drawing is read.
		var runtime = RuntimeLocation.Resolve(AppContext.BaseDirectory, RuntimeDirectory, Environment.GetEnvironmentVariable("DWG_PREVIEW_ALBEDOR_DIRECTORY"));
		failureContext = failureContext with { RuntimeDirectory = runtime, Stage = "runtime_initialize" };
		RuntimeBootstrap.Initialize(runtime);
		// Each load gets a fresh subfolder named by a GUID in "N" format (32 hex digits, no
		// hyphens) under the workspace or temp\DwgPreview\Wpf.
		var parent = Path.GetFullPath(WorkspaceDirectory ?? Path.Combine(Path.GetTempPath(), "DwgPreview", "Wpf"));
		lastSnapshotDirectory = Path.Combine(parent, Guid.NewGuid().ToString("N"));
		failureContext = failureContext with { SnapshotDirectory = lastSnapshotDirectory, Stage = "snapshot_create" };
		return new PreviewRequest(source.Path, lastSnapshotDirectory, source.Bounds, source.ExpectedSourceSha256, source.PreferredEngine)
		{
			SubstituteMissingFonts = source.SubstituteMissingFonts,
			BackgroundColor = ToDrawingColor(ViewportBackground)
		};
	}

	/// <summary>
	/// From here the session's context replaces the local one, its events are forwarded and its
	/// control becomes the host child before Status turns Ready.
	/// </summary>
	private void AttachSession(AlbeDorPreviewSession loaded)
	{
		session = loaded;
		failureContext = session.DiagnosticContext;
		session.SelectionChanged += OnSelection;
		session.Clicked += OnClick;
		session.Diagnostic += OnDiagnostic;
		session.ObjectSelectionChanged += OnObjectSelection;
		session.LayersChanged += OnLayers;
		host.Child = session.Control;
		SetValue(ActualEngineKey, session.AdapterEngine);
		SetValue(SupportsSourceAssociationKey, session.SupportsSourceAssociation);
		SetValue(LayersKey, session.GetLayers());
		// With 3 warnings the message reports 3 hints and points to the diagnostic log; with none
		// it is empty.
		SetValue(LoadMessageKey, session.PreviewWarnings.Length == 0 ? string.Empty : $"预览有 {session.PreviewWarnings.Length} 条提示，详情见诊断日志。");
		SetValue(StatusKey, PreviewStatus.Ready);
	}

	public void CloseDocument()
	{
		CheckOwner();
		InvalidatePreparation();
		// Clearing Source fires OnInputChanged and queues a reload, which the following Abort then
		// drops; the order matters.
		SetCurrentValue(SourceProperty, null);
		pendingLoad?.Abort();
		pendingLoad = null;
		try
		{
			ReleaseDocument();
			lastSnapshotDirectory = null;
			failureContext = new(null, null, null, RuntimeDirectory, null, null, "empty", null, null, null);
			SetValue(LastErrorKey, null);
			SetValue(StatusKey, PreviewStatus.Empty);
		}
		catch (Exception ex)
		{
			SetValue(LastErrorKey, ex);
			SetValue(StatusKey, PreviewStatus.Failed);
			throw;
		}
	}

	/// <summary>
	/// Errors are stored rather than thrown because this runs as an event handler.
	/// </summary>
	private void OnUnloaded(object sender, RoutedEventArgs args)
	{
		if (disposed) return;
		InvalidatePreparation();
		pendingLoad?.Abort();
		pendingLoad = null;
		try
		{
			ReleaseDocument();
			SetValue(StatusKey, PreviewStatus.Empty);
		}
		catch (Exception ex)
		{
			SetValue(LastErrorKey, ex);
			SetValue(StatusKey, PreviewStatus.Failed);
		}
	}

	/// <summary>
	/// Clears the mirrored properties first, then unsubscribes, detaches the host child and
	/// disposes the session.
	/// </summary>
	private void ReleaseDocument()
	{
		var previous = session;
		// Keeps the outgoing session's context for diagnostics of later failures.
		if (previous is not null) failureContext = previous.DiagnosticContext;
		session = null;
		SetValue(ActualEngineKey, null);
		SetValue(SupportsSourceAssociationKey, false);
		SetValue(SelectionKey, null);
		SetValue(SelectedObjectsKey, Array.Empty<PreviewObjectId>());
		SetValue(LayersKey, Array.Empty<PreviewLayerInfo>());
		SetValue(LoadMessageKey, string.Empty);
		if (previous is null) return;
		previous.SelectionChanged -= OnSelection;
		previous.Clicked -= OnClick;
		previous.Diagnostic -= OnDiagnostic;
		previous.ObjectSelectionChanged -= OnObjectSelection;
		previous.LayersChanged -= OnLayers;
		try { host.Child = null; }
		catch (Exception ex)
		{
			FailureContext.Attach(ex, failureContext);
			// If detaching fails, the session is still disposed under PreserveSecondary and the
			// detach error is rethrown.
			HostFailureDiagnostics.PreserveSecondary(ex, "PreviewCleanupError", previous.Dispose);
			throw;
		}
		previous.Dispose();
	}

	private void OnSelection(ViewportSelection value)
	{
		SetValue(SelectionKey, value);
		SelectionChanged?.Invoke(value);
	}

	private void OnClick(ViewportClick value)
	{
		Clicked?.Invoke(value);
	}

	private void OnDiagnostic(string name, string value)
	{
		Diagnostic?.Invoke(name, value);
	}

	private void OnObjectSelection(PreviewObjectId[] ids)
	{
		// Separate copies go to the property and to listeners so neither can change the other's
		// array.
		SetValue(SelectedObjectsKey, ids.ToArray());
		ObjectSelectionChanged?.Invoke(ids.ToArray());
	}

	private void OnLayers(PreviewLayerInfo[] layers)
	{
		SetValue(LayersKey, layers.ToArray());
		LayersChanged?.Invoke(layers.ToArray());
	}

	private void CheckOwner()
	{
		// Every public entry point that calls this must run on the control's dispatcher thread and
		// before disposal.
		Dispatcher.VerifyAccess();
		PreviewCompatibility.ThrowIfDisposed(disposed, this);
	}
	/// <summary>
	/// Throws InvalidOperationException when no session is open, guarding all viewport calls below.
	/// </summary>
	private AlbeDorPreviewSession Document { get { CheckOwner(); return session ?? throw new InvalidOperationException("尚未打开图纸。"); } }
	public bool FocusPreview() => Document.FocusViewport();
	public void FitOverview() => Document.FitOverview();
	public void FitInitial() => Document.FitInitial();
	public void SetMode(ViewportMode mode) => Document.SetMode(mode);
	public ViewportSelection? SetSelection(WorldRectangle? bounds) => Document.SetSelection(bounds);
	public void CancelSelection() => Document.CancelSelection();
	public void ClearHighlights(bool invalidateRows = false) => Document.ClearHighlights(invalidateRows);
	public void BindRows(ViewportRow[] rows, WorldRectangle bounds, string[] members) => Document.BindRows(rows, bounds, members);
	public void FocusRow(string lineId, bool zoom = true) => Document.FocusRow(lineId, zoom);
	public PreviewObjectInfo? GetObjectInfo(PreviewObjectId id) => Document.GetObjectInfo(id);
	public PreviewSearchHit[] SearchText(string query, bool includeHidden = false, string? layer = null) => Document.SearchText(query, includeHidden, layer);
	public PreviewLayerInfo[] GetLayers() => Document.GetLayers();
	public void SetObjectSelection(System.Collections.Generic.IEnumerable<PreviewObjectId> ids) => Document.SetObjectSelection(ids);
	public void FocusObjects(System.Collections.Generic.IEnumerable<PreviewObjectId> ids) => Document.FocusObjects(ids);
	public void SetLayerVisibility(string name, bool visible) => Document.SetLayerVisibility(name, visible);
	public void SetLayerVisibility(System.Collections.Generic.IEnumerable<string> names, bool visible) => Document.SetLayerVisibility(names, visible);
	public void IsolateLayers(System.Collections.Generic.IEnumerable<string> names) => Document.IsolateLayers(names);
	public void ResetLayerVisibility() => Document.ResetLayerVisibility();
	public void VerifySource() => Document.VerifySource();
	public void CaptureViewportFrame(string path) => Document.CaptureViewportFrame(path);
	public string ExportImage(string directory, WorldRectangle bounds, int width = 2600, int padding = 32) => Document.ExportImage(directory, bounds, width, padding);
	/// <summary>
	/// Scales document pixels to host DIPs; with the host 400 DIPs wide and the document 800
	/// pixels, pixel x 200 maps to 100, then is translated into this control's coordinates.
	/// </summary>
	public Point WorldToDip(double x, double y)
	{
		var document = Document;
		var pixel = document.WorldToPixel(x, y);
		RequireLayout();
		return host.TranslatePoint(new Point(pixel[0] * host.ActualWidth / document.WidthPixels, pixel[1] * host.ActualHeight / document.HeightPixels), this);
	}
	public string[] HitRowsAtDip(Point point)
	{
		var document = Document; RequireLayout();
		// NaN or infinite coordinates are rejected before scaling.
		if (!PreviewCompatibility.IsFinite(point.X) || !PreviewCompatibility.IsFinite(point.Y)) throw new ArgumentException("拾取坐标必须有限。", nameof(point));
		var local = TranslatePoint(point, host);
		// Inverse of WorldToDip: a local x of 100 with host 400 DIPs and document 800 pixels
		// queries pixel 200.
		return document.HitRowsAtPixel(local.X * document.WidthPixels / host.ActualWidth, local.Y * document.HeightPixels / host.ActualHeight);
	}
	public PreviewObjectId[] HitObjectsAtDip(Point point)
	{
		var document = Document; RequireLayout();
		if (!PreviewCompatibility.IsFinite(point.X) || !PreviewCompatibility.IsFinite(point.Y)) throw new ArgumentException("拾取坐标必须有限。", nameof(point));
		var local = TranslatePoint(point, host);
		return document.HitObjectsAtPixel(local.X * document.WidthPixels / host.ActualWidth, local.Y * document.HeightPixels / host.ActualHeight);
	}
	private void RequireLayout()
	{
		// Guards the divisions by host and document sizes in the hit tests and WorldToDip.
		if (host.ActualWidth <= 0 || host.ActualHeight <= 0 || Document.WidthPixels <= 0 || Document.HeightPixels <= 0) throw new InvalidOperationException("预览控件尚未完成布局。");
	}

	/// <summary>
	/// Safe to call twice; the second call returns at once.
	/// </summary>
	public void Dispose()
	{
		Dispatcher.VerifyAccess();
		if (disposed) return;
		disposed = true;
		InvalidatePreparation();
		pendingLoad?.Abort();
		pendingLoad = null;
		Loaded -= OnLoaded;
		Unloaded -= OnUnloaded;
		Exception? cleanupError = null;
		try { ReleaseDocument(); }
		catch (Exception ex) { cleanupError = ex; }
		// The host is disposed directly only when releasing succeeded; otherwise its disposal runs
		// under PreserveSecondary so the first error stays primary.
		if (cleanupError is null) { try { host.Dispose(); } catch (Exception ex) { cleanupError = ex; } }
		else HostFailureDiagnostics.PreserveSecondary(cleanupError, "HostControlCleanupError", host.Dispose);
		if (cleanupError is null)
		{
			MarkDisposed();
			return;
		}
		FailureContext.Attach(cleanupError, failureContext with { Stage = "wpf_dispose" });
		HostFailureDiagnostics.PreserveSecondary(cleanupError, "DwgPreview.status_cleanup", MarkDisposed);
		// Rethrows with the original stack trace after the status was marked disposed.
		System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanupError).Throw();

		// Drops all event subscribers and sets Status to Disposed.
		void MarkDisposed()
		{
			SelectionChanged = null; Clicked = null; Diagnostic = null; ObjectSelectionChanged = null; LayersChanged = null;
			SetValue(StatusKey, PreviewStatus.Disposed);
		}
	}
}
