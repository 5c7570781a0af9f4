/*
 * Wraps a recent-project entry as a bindable row whose display values come from the loaded project
 * when one is present and from the stored entry otherwise. UpdateEntry swaps in a refreshed entry
 * and raises change notifications only for properties whose inputs differ. Apply installs an
 * assessment result and notifies every project-dependent property. Until Apply runs, the row
 * reports not ready and shows its initial status text. ProjectAssessment is the immutable carrier
 * for that result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.Infrastructure.Projects;
namespace SoldaTor.Client.ViewModels;

public sealed class RecentProjectRow(RecentProjectEntry entry) : ObservableObject {
	public RecentProjectEntry Entry { get; private set; } = entry;
	internal int AssessmentVersion { get; set; }
	public string ProjectName => Project?.ProjectName ?? Entry.ProjectName;
	/// <summary>
	/// A blank number, from the project or the entry, shows as a dash; otherwise surrounding
	/// whitespace is trimmed.
	/// </summary>
	public string ProjectNoText => string.IsNullOrWhiteSpace(Project?.ProjectNo ?? Entry.ProjectNo)
		? "—"
		: (Project?.ProjectNo ?? Entry.ProjectNo).Trim();
	public string RootPath => Entry.ProjectRoot;
	public string LastVisitText => Entry.EffectiveLastVisitedAtUtc is { } last
		? "最近访问：" + last.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
		: "尚无最近访问";
	public string LastDrawingText => Entry.LastDrawingRelativePath is null
		? string.Empty
		: "上次打开：" + Entry.LastDrawingRelativePath;
	public bool IsPinned => Entry.IsPinned;
	public DesignProject? Project { get; private set; }
	public bool IsReady => Project is not null;
	public bool NeedsAttention => !IsReady;
	public IReadOnlyList<ProjectDrawing> Drawings => Project?.Drawings ?? [];
	public bool HasDrawings => Drawings.Count > 0;
	/// <summary>
	/// Needs a loaded project whose drawings include the last opened path, compared ignoring case,
	/// so an entry path a\B.dwg matches a drawing A\b.dwg.
	/// </summary>
	public bool CanContinue => IsReady && Entry.LastDrawingRelativePath is not null &&
		Drawings.Any(x => string.Equals(x.DwgRelativePath, Entry.LastDrawingRelativePath, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Returns true when the name, number, raw last-visit time or last drawing changed; a pin
	/// change is notified but not counted in the result.
	/// </summary>
	internal bool UpdateEntry(RecentProjectEntry entry) {
		var old = Entry;
		Entry = entry;
		var nameChanged = !string.Equals(old.ProjectName, entry.ProjectName, StringComparison.Ordinal);
		var noChanged = !string.Equals(old.ProjectNo, entry.ProjectNo, StringComparison.Ordinal);
		var lastVisitChanged = old.LastVisitedAtUtc != entry.LastVisitedAtUtc;
		var drawingChanged = !string.Equals(old.LastDrawingRelativePath, entry.LastDrawingRelativePath, StringComparison.Ordinal);
		if (nameChanged) OnPropertyChanged(nameof(ProjectName));
		if (noChanged) OnPropertyChanged(nameof(ProjectNoText));
		// Compares the effective visit times rather than the raw ones, because the visit text is
		// built from the effective value.
		if (old.EffectiveLastVisitedAtUtc != entry.EffectiveLastVisitedAtUtc) OnPropertyChanged(nameof(LastVisitText));
		if (drawingChanged) {
			OnPropertyChanged(nameof(LastDrawingText));
			OnPropertyChanged(nameof(CanContinue));
		}
		if (old.IsPinned != entry.IsPinned) OnPropertyChanged(nameof(IsPinned));
		return nameChanged || noChanged || lastVisitChanged || drawingChanged;
	}

	/// <summary>
	/// Every dependent property is notified, because a new project can change the name, number,
	/// drawings and readiness at once.
	/// </summary>
	public void Apply(ProjectAssessment assessment) {
		Project = assessment.Project;
		StatusText = assessment.Status;
		StatusDetail = assessment.Detail;
		OnPropertyChanged(nameof(ProjectName));
		OnPropertyChanged(nameof(ProjectNoText));
		OnPropertyChanged(nameof(StatusText));
		OnPropertyChanged(nameof(StatusDetail));
		OnPropertyChanged(nameof(IsReady));
		OnPropertyChanged(nameof(NeedsAttention));
		OnPropertyChanged(nameof(Drawings));
		OnPropertyChanged(nameof(HasDrawings));
		OnPropertyChanged(nameof(CanContinue));
	}
	public string StatusText { get; private set; } = "正在检查位置";
	public string StatusDetail { get; private set; } = string.Empty;
}

public sealed class ProjectAssessment(DesignProject? project, string status, string detail) {
	public DesignProject? Project { get; } = project;
	public string Status { get; } = status;
	public string Detail { get; } = detail;
}
