/*
 * Keeps the user's floating toolbar layout in memory and writes it to the user settings scope. The
 * constructor accepts stored data only at schema version 2 and falls back to an empty default on
 * any failure. Every Record or Reset call goes through Update: it clones State, applies the
 * change, sanitizes the draft, swaps it in and then saves. After SetKnownDescriptors runs, each
 * later sanitize pass also drops entries whose category/group pair is not in the known set.
 */
using Alrato.Core.FsSettings;
using SoldaTor.OperateWizard.Models;
using Serilog;

namespace SoldaTor.OperateWizard.State;

/// <summary>
/// 拥有已加载的浮动工具条用户布局运行态。
/// 坏数据不会覆盖默认布局。
/// </summary>
public sealed class GroupToolbarUserStateSession
{
    public const string SectionKey = "operateWizard.groupToolbars";
    private const double MaximumAbsoluteOffsetDip = 1_000_000;

    private readonly IScopedSettingsStore _settingsStore;
    private HashSet<string>? _knownKeys;

    public GroupToolbarUserStateSession(IScopedSettingsStore settingsStore)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        State = new GroupToolbarUserState();

        try
        {
            var loaded =
                _settingsStore.LoadSection<GroupToolbarUserState>(
                    SettingsScope.User,
                    SectionKey);
            // A null result or any other schema version keeps the empty default; no migration is
            // attempted.
            if (loaded?.SchemaVersion == 2)
                State = loaded;
            // _knownKeys is still null here, so this pass only repairs structure and does not drop
            // unknown toolbars.
            Sanitize(State);
        }
        catch (Exception exception)
        {
            LoadWarning = "浮动工具条布局读取失败，已使用默认布局：" + exception.Message;
            Log.Warning(exception, "读取浮动工具条用户布局失败");
            // Reset again because State may already hold the loaded object when Sanitize threw.
            State = new GroupToolbarUserState();
        }
    }

    /// <summary>
    /// 当前内存中的有效用户布局。
    /// </summary>
    public GroupToolbarUserState State { get; private set; }

    /// <summary>
    /// 启动读取失败时为用户准备的简短提示；读取成功时为空。
    /// </summary>
    public string? LoadWarning { get; }

    /// <summary>
    /// 用当前已发现项清理重复项与未知项，返回被移除的条目数。
    /// </summary>
    public int SetKnownDescriptors(
        IEnumerable<GroupToolbarDescriptor> descriptors)
    {
        if (descriptors == null)
            throw new ArgumentNullException(nameof(descriptors));

        var before = State.Toolbars.Count;
        // Replaces any earlier set, and every later Update filters against it; an empty descriptor
        // list therefore removes all entries.
        _knownKeys = descriptors
            .Select(descriptor => CreateKey(descriptor.CategoryId, descriptor.GroupId))
            .ToHashSet(StringComparer.Ordinal);
        Sanitize(State);
        // Sanitize only removes or merges entries, so the difference is the number dropped, e.g. 5
        // before and 3 after returns 2.
        return Math.Max(0, before - State.Toolbars.Count);
    }

    public bool TryGet(
        string categoryId,
        string groupId,
        out GroupToolbarUserStateEntry? entry)
    {
        var found = State.Toolbars.FirstOrDefault(candidate =>
            string.Equals(candidate.CategoryId, categoryId, StringComparison.Ordinal)
            && string.Equals(candidate.GroupId, groupId, StringComparison.Ordinal));
        // Returns a copy so callers cannot change State without going through Update.
        entry = found == null ? null : Clone(found);
        return entry != null;
    }

    public IReadOnlyList<GroupToolbarUserStateEntry> GetOpenEntries() =>
        State.Toolbars.Where(entry => entry.IsOpen).Select(Clone).ToList();

    public bool RecordVisibility(
        string categoryId,
        string groupId,
        bool isOpen,
        out string? warning) =>
        Update("visibility", categoryId, groupId, draft =>
        {
            // A missing entry is created with default values, so it starts closed with no
            // placement.
            var entry = GetOrCreate(draft, categoryId, groupId);
            entry.IsOpen = isOpen;
        }, out warning);

    public bool RecordPlacement(
        string categoryId,
        string groupId,
        GroupToolbarPlacementAnchor anchor,
        double offsetXDip,
        double offsetYDip,
        out string? warning) =>
        Update("placement", categoryId, groupId, draft =>
        {
            var entry = GetOrCreate(draft, categoryId, groupId);
            // Without HasPlacement, Sanitize zeroes the anchor and offsets; offsets are clamped to
            // ±1,000,000 DIP, e.g. 2,000,000 becomes 1,000,000 and NaN becomes 0.
            entry.HasPlacement = true;
            entry.Anchor = anchor;
            entry.OffsetXDip = offsetXDip;
            entry.OffsetYDip = offsetYDip;
        }, out warning);

    public bool RecordWidth(
        string categoryId,
        string groupId,
        double widthDip,
        out string? warning) =>
        Update("width", categoryId, groupId, draft =>
        {
            var entry = GetOrCreate(draft, categoryId, groupId);
            // Sanitize reverts to Auto with no width unless the width is finite and above zero,
            // e.g. 0 or NaN.
            entry.WidthMode = GroupToolbarWidthMode.Manual;
            entry.WidthDip = widthDip;
        }, out warning);

    /// <summary>
    /// 保留条目与打开状态，但清除位置与宽度。
    /// </summary>
    public bool ResetLayout(out string? warning) =>
        Update("reset", null, null, draft =>
        {
            // Entries and their IsOpen flags stay, so open toolbars stay open after the reset.
            foreach (var entry in draft.Toolbars)
            {
                entry.HasPlacement = false;
                entry.Anchor = GroupToolbarPlacementAnchor.None;
                entry.OffsetXDip = 0;
                entry.OffsetYDip = 0;
                entry.WidthMode = GroupToolbarWidthMode.Auto;
                entry.WidthDip = null;
            }
        }, out warning);

    /// <summary>
    /// 把一组已被用户操作接受的位置事实合并到已加载状态。
    /// 未列入快照的条目会被保留，写盘失败时内存布局仍保留本次修改。
    /// </summary>
    public bool RecordLayout(
        IEnumerable<GroupToolbarUserStateEntry> entries,
        bool includeGeometry,
        out string? warning) =>
        Update("layout", null, null, draft =>
        {
            // Entries missing from the snapshot are left untouched; when includeGeometry is false,
            // only IsOpen is copied.
            foreach (var source in entries)
            {
                var entry = GetOrCreate(draft, source.CategoryId, source.GroupId);
                entry.IsOpen = source.IsOpen;
                if (!includeGeometry)
                    continue;

                entry.HasPlacement = source.HasPlacement;
                entry.Anchor = source.Anchor;
                entry.OffsetXDip = source.OffsetXDip;
                entry.OffsetYDip = source.OffsetYDip;
                entry.WidthMode = source.WidthMode;
                entry.WidthDip = source.WidthDip;
            }
        }, out warning);


    private bool Update(
        string operation,
        string? categoryId,
        string? groupId,
        Action<GroupToolbarUserState> update,
        out string? warning)
    {
        // The delegate edits a copy, so if it throws, State is unchanged and nothing is saved.
        var draft = Clone(State);
        update(draft);
        Sanitize(draft);
        // Assigned before saving so the in-memory layout keeps the change even when the save
        // fails.
        State = draft;

        try
        {
            _settingsStore.SaveSection(SettingsScope.User, SectionKey, draft);
            warning = null;
            return true;
        }
        catch (Exception exception)
        {
            warning = "浮动工具条布局保存失败，本次窗口操作仍然有效：" + exception.Message;
            Log.Warning(
                exception,
                "保存浮动工具条用户布局失败 Operation={Operation} CategoryId={CategoryId} GroupId={GroupId}",
                operation,
                categoryId,
                groupId);
            // False means the change is live in memory but was not persisted.
            return false;
        }
    }

    private void Sanitize(GroupToolbarUserState state) =>
        SanitizeEntries(state, _knownKeys);

    /// <summary>
    /// Builds a new list rather than editing in place, and drops or repairs entries that cannot be
    /// used.
    /// </summary>
    internal static void SanitizeEntries(
        GroupToolbarUserState state,
        HashSet<string>? knownKeys)
    {
        // Stamps version 2, the only version the constructor accepts on the next load.
        state.SchemaVersion = 2;
        state.Toolbars ??= [];
        var sanitized = new List<GroupToolbarUserStateEntry>();
        var indexes = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var entry in state.Toolbars)
        {
            if (entry == null
                || string.IsNullOrWhiteSpace(entry.CategoryId)
                || string.IsNullOrWhiteSpace(entry.GroupId))
            {
                continue;
            }

            // Trimming makes " a" and "a" the same key, so they merge as duplicates below.
            entry.CategoryId = entry.CategoryId.Trim();
            entry.GroupId = entry.GroupId.Trim();
            var key = CreateKey(entry.CategoryId, entry.GroupId);
            // A null set means no descriptors are known yet, so no entry is filtered out.
            if (knownKeys != null && !knownKeys.Contains(key))
                continue;

            // Numeric values outside the enum, such as ones read from the file, fall back to the
            // neutral member.
            if (!Enum.IsDefined(typeof(GroupToolbarPlacementAnchor), entry.Anchor))
                entry.Anchor = GroupToolbarPlacementAnchor.None;
            if (!Enum.IsDefined(typeof(GroupToolbarWidthMode), entry.WidthMode))
                entry.WidthMode = GroupToolbarWidthMode.Auto;
            entry.OffsetXDip = SanitizeOffset(entry.OffsetXDip);
            entry.OffsetYDip = SanitizeOffset(entry.OffsetYDip);
            if (entry.WidthMode != GroupToolbarWidthMode.Manual
                || entry.WidthDip is not { } width
                || !IsFinite(width)
                || width <= 0)
            {
                entry.WidthMode = GroupToolbarWidthMode.Auto;
                entry.WidthDip = null;
            }

            if (!entry.HasPlacement)
            {
                entry.Anchor = GroupToolbarPlacementAnchor.None;
                entry.OffsetXDip = 0;
                entry.OffsetYDip = 0;
            }

            // The copy keeps the rebuilt list from sharing entry objects with the input.
            var copy = Clone(entry);
            // A later duplicate replaces the earlier one but keeps its position, e.g. [A1, B, A2]
            // becomes [A2, B].
            if (indexes.TryGetValue(key, out var index))
            {
                sanitized[index] = copy;
            }
            else
            {
                indexes[key] = sanitized.Count;
                sanitized.Add(copy);
            }
        }

        state.Toolbars = sanitized;
    }

    /// <summary>
    /// Compares ids without trimming and appends new entries; the Sanitize call that follows in
    /// Update trims, merges and filters them.
    /// </summary>
    private static GroupToolbarUserStateEntry GetOrCreate(
        GroupToolbarUserState state,
        string categoryId,
        string groupId)
    {
        var found = state.Toolbars.FirstOrDefault(candidate =>
            string.Equals(candidate.CategoryId, categoryId, StringComparison.Ordinal)
            && string.Equals(candidate.GroupId, groupId, StringComparison.Ordinal));
        if (found != null)
            return found;

        found = new GroupToolbarUserStateEntry
        {
            CategoryId = categoryId,
            GroupId = groupId
        };
        state.Toolbars.Add(found);
        return found;
    }

    private static double SanitizeOffset(double value) =>
        IsFinite(value)
            ? Math.Max(-MaximumAbsoluteOffsetDip, Math.Min(MaximumAbsoluteOffsetDip, value))
            : 0;

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// The newline separator keeps ("ab","c") and ("a","bc") as distinct keys.
    /// </summary>
    private static string CreateKey(string categoryId, string groupId) =>
        categoryId + "\n" + groupId;

    /// <summary>
    /// A deep copy, so edits to the draft never reach the entries held by State.
    /// </summary>
    private static GroupToolbarUserState Clone(GroupToolbarUserState source) => new()
    {
        SchemaVersion = source.SchemaVersion,
        Toolbars = source.Toolbars.Select(Clone).ToList()
    };

    private static GroupToolbarUserStateEntry Clone(GroupToolbarUserStateEntry source)
        => CopyEntry(source);

    internal static GroupToolbarUserStateEntry CopyEntry(
        GroupToolbarUserStateEntry source) => new()
    {
        CategoryId = source.CategoryId,
        GroupId = source.GroupId,
        IsOpen = source.IsOpen,
        HasPlacement = source.HasPlacement,
        Anchor = source.Anchor,
        OffsetXDip = source.OffsetXDip,
        OffsetYDip = source.OffsetYDip,
        WidthDip = source.WidthDip,
        WidthMode = source.WidthMode
    };
}
