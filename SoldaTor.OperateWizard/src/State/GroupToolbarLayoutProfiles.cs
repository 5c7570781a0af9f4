/*
 * Keeps a machine-scope list of named toolbar layout profiles. The list is loaded once in the
 * session's constructor and written back as a whole section on every change. Each change copies
 * the current list into a draft, edits the draft, and writes it through the settings store. Only
 * after that write succeeds does the draft replace the in-memory state, so a failed write leaves
 * memory matching the last successful save. Reads hand out copies. Drawing sizes and toolbar
 * entries are sanitized both when loading and when saving. A load failure blocks every later save.
 */
namespace SoldaTor.OperateWizard.State;

/// <summary>会话状态中的分组工具条布局方案集合。</summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class GroupToolbarLayoutProfiles
{
    /// <summary>
    /// Loading accepts stored data only when its version equals this value. CopyState builds new
    /// containers that carry this default, so every save writes it.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    [System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [System.Text.Json.Serialization.JsonPropertyName("profiles")]
    public System.Collections.Generic.List<GroupToolbarLayoutProfile> Profiles { get; set; } = [];
}

/// <summary>带稳定 Id、可编辑名称和完整工作布局的方案记录。</summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class GroupToolbarLayoutProfile
{
    /// <summary>
    /// The layout goes through its own Copy, so the result gets a new snapshot and toolbar list
    /// instead of sharing the source's.
    /// </summary>
    public GroupToolbarLayoutProfile Copy() => new()
    {
        Id = Id,
        Name = Name,
        Layout = Layout.Copy(),
    };

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("layout")]
    public GroupToolbarLayoutSnapshot Layout { get; set; } = new();
}

/// <summary>单个分组工具条切换工作集合和条数所需的完整、可恢复工作布局。</summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class GroupToolbarLayoutSnapshot
{
    [System.Text.Json.Serialization.JsonPropertyName("drawingWidthDip")]
    public double DrawingWidthDip { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("drawingHeightDip")]
    public double DrawingHeightDip { get; set; }

    /// <summary>
    /// Null entries are dropped and a null list becomes empty, so the copy always has a non-null
    /// list. Each remaining entry goes through GroupToolbarUserStateSession.CopyEntry.
    /// </summary>
    public GroupToolbarLayoutSnapshot Copy() => new()
    {
        DrawingWidthDip = DrawingWidthDip,
        DrawingHeightDip = DrawingHeightDip,
        Toolbars = (Toolbars ?? [])
            .Where(entry => entry is not null)
            .Select(GroupToolbarUserStateSession.CopyEntry)
            .ToList(),
    };

    [System.Text.Json.Serialization.JsonPropertyName("toolbars")]
    public System.Collections.Generic.List<GroupToolbarUserStateEntry> Toolbars { get; set; } = [];
}

/// <summary>读取和原资料包明确分离的机器范围完整方案集合，并提供独立保存操作。</summary>
public sealed class GroupToolbarLayoutProfileSession
{
    public const string SectionKey = "operateWizard.groupToolbarLayouts";
    /// <summary>
    /// The limit applies to the trimmed name and is checked in ValidateName.
    /// </summary>
    public const int MaximumNameLength = 64;

    private readonly Alrato.Core.FsSettings.IScopedSettingsStore _settingsStore;
    /// <summary>
    /// Replaced only in Save after a successful write. All edits happen on drafts, never on this
    /// instance directly.
    /// </summary>
    private GroupToolbarLayoutProfiles _state = new();

    public GroupToolbarLayoutProfileSession(Alrato.Core.FsSettings.IScopedSettingsStore settingsStore)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        try
        {
            var loaded = settingsStore.LoadSection<GroupToolbarLayoutProfiles>(
                Alrato.Core.FsSettings.SettingsScope.Machine, SectionKey);
            // If LoadSection returns null, the comparison is null == 1, which is false. That case,
            // like any other stored version, leaves the list empty instead of failing.
            if (loaded?.SchemaVersion == GroupToolbarLayoutProfiles.CurrentSchemaVersion)
            {
                // The comparison is ordinal, so ids that differ only in case are distinct. The
                // first profile with a given id is kept and later duplicates are skipped.
                var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                foreach (var profile in loaded.Profiles ?? [])
                {
                    // Entries with a blank id or name, a missing layout, or a repeated id are
                    // dropped, not repaired.
                    if (profile is null || string.IsNullOrWhiteSpace(profile.Id)
                                        || string.IsNullOrWhiteSpace(profile.Name)
                                        || profile.Layout is null || !seen.Add(profile.Id))
                    {
                        continue;
                    }

                    // The stored object is copied before trimming and sanitizing, so the session
                    // holds its own objects rather than the deserialized ones.
                    var copy = profile.Copy();
                    copy.Name = copy.Name.Trim();
                    Sanitize(copy.Layout);
                    _state.Profiles.Add(copy);
                }
            }
        }
        catch (Exception error)
        {
            // Any exception while loading sets this warning, even one thrown partway through the
            // loop. Save then refuses every write, so the stored section is not overwritten by a
            // partial list.
            LoadWarning = "工具条布局方案读取失败，当前工作布局仍可使用，本次不保存布局方案。原数据已保留，请修复设置后重启 CAD。";
            Serilog.Log.Warning(error, "读取分组工具条布局方案失败");
        }
    }

    /// <summary>
    /// Null unless loading threw; it is set only in the constructor.
    /// </summary>
    public string? LoadWarning { get; }

    /// <summary>
    /// Returns copies, so callers can edit the results freely. Changes take effect only through
    /// Update, Rename or Delete.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<GroupToolbarLayoutProfile> GetProfiles()
        => _state.Profiles.Select(profile => profile.Copy()).ToList();

    /// <summary>
    /// Matches the id ordinally and returns null when nothing matches, otherwise a copy.
    /// </summary>
    public GroupToolbarLayoutProfile? Find(string id)
        => _state.Profiles.FirstOrDefault(profile => profile.Id == id)?.Copy();

    /// <summary>
    /// The name is validated first, so an invalid name gets its own warning even when LoadWarning
    /// would block the save anyway.
    /// </summary>
    public bool SaveNew(string name, GroupToolbarLayoutSnapshot layout, out string? warning)
    {
        if (!ValidateName(name, null, out warning))
        {
            return false;
        }

        var draft = CopyState();
        var copy = layout.Copy();
        Sanitize(copy);
        // The new id is a fresh GUID in N format (32 hex digits, no hyphens). The layout is copied
        // and sanitized, so later changes to the caller's snapshot do not reach the stored
        // profile.
        draft.Profiles.Add(new GroupToolbarLayoutProfile
        {
            Id = Guid.NewGuid().ToString("N"), Name = name.Trim(), Layout = copy,
        });
        return Save(draft, "create", out warning);
    }

    /// <summary>
    /// No name check is done here. Only the layout is replaced, using a sanitized copy on the
    /// draft's profile.
    /// </summary>
    public bool Update(string id, GroupToolbarLayoutSnapshot layout, out string? warning)
        => Edit(id, "update", profile =>
        {
            profile.Layout = layout.Copy();
            Sanitize(profile.Layout);
        }, out warning);

    /// <summary>
    /// Passing the id as exceptId lets a profile keep its own name, or change only its letter case,
    /// without clashing with itself.
    /// </summary>
    public bool Rename(string id, string name, out string? warning)
    {
        if (!ValidateName(name, id, out warning))
        {
            return false;
        }

        return Edit(id, "rename", profile => profile.Name = name.Trim(), out warning);
    }

    /// <summary>
    /// RemoveAll drops every profile with this id. Zero removals means the profile was already
    /// gone; that is reported without saving.
    /// </summary>
    public bool Delete(string id, out string? warning)
    {
        var draft = CopyState();
        if (draft.Profiles.RemoveAll(profile => profile.Id == id) == 0)
        {
            warning = "所选布局方案已不存在，请重新选择。";
            return false;
        }

        return Save(draft, "delete", out warning);
    }

    /// <summary>
    /// Shared by Update and Rename. The edit runs on a draft copy, so a missing id or a failed Save
    /// leaves _state unchanged. The operation text is used only in the failure log.
    /// </summary>
    private bool Edit(string id, string operation, Action<GroupToolbarLayoutProfile> edit,
        out string? warning)
    {
        var draft = CopyState();
        var target = draft.Profiles.FirstOrDefault(item => item.Id == id);
        if (target is null)
        {
            warning = "所选布局方案已不存在，请重新选择。";
            return false;
        }

        edit(target);
        return Save(draft, operation, out warning);
    }

    private bool ValidateName(string name, string? exceptId, out string? warning)
    {
        // A null name becomes empty. For example, "  Plan A  " is checked as "Plan A" (6
        // characters), while an all-whitespace name fails with length 0.
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length is 0 or > MaximumNameLength)
        {
            warning = $"请输入 1～{MaximumNameLength} 个字符的方案名称。";
        }
        else if (_state.Profiles.Any(profile => profile.Id != exceptId
                                                && string.Equals(profile.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            // Names clash case-insensitively against the saved state, skipping the profile whose
            // id equals exceptId.
            warning = "已有同名布局方案，请换一个名称，或使用“更新所选方案”。";
        }
        else
        {
            warning = null;
        }

        return warning is null;
    }

    /// <summary>
    /// Writes the draft as one whole section. _state is swapped in only after SaveSection returns,
    /// so an exception keeps the previous list in memory.
    /// </summary>
    private bool Save(GroupToolbarLayoutProfiles draft, string operation, out string? warning)
    {
        if (LoadWarning is not null)
        {
            warning = LoadWarning;
            return false;
        }

        try
        {
            _settingsStore.SaveSection(Alrato.Core.FsSettings.SettingsScope.Machine, SectionKey, draft);
            _state = draft;
            warning = null;
            return true;
        }
        catch (Exception error)
        {
            warning = "布局方案保存失败，原有方案已保留，请稍后重试。";
            Serilog.Log.Warning(error, "保存分组工具条布局方案失败 Operation={Operation}", operation);
            return false;
        }
    }

    /// <summary>
    /// Builds a new container with the current schema version and copied profiles, so edits to the
    /// draft never reach _state.
    /// </summary>
    private GroupToolbarLayoutProfiles CopyState() => new()
    {
        Profiles = _state.Profiles.Select(profile => profile.Copy()).ToList(),
    };

    /// <summary>
    /// Sizes that are NaN, infinite or negative become 0; for example, -12 gives 0 and 800 stays
    /// 800. The entries are wrapped in a GroupToolbarUserState, passed to
    /// GroupToolbarUserStateSession.SanitizeEntries, and the wrapper's list is then written back.
    /// </summary>
    private static void Sanitize(GroupToolbarLayoutSnapshot snapshot)
    {
        snapshot.DrawingWidthDip = PositiveFinite(snapshot.DrawingWidthDip);
        snapshot.DrawingHeightDip = PositiveFinite(snapshot.DrawingHeightDip);
        var user = new GroupToolbarUserState { Toolbars = snapshot.Toolbars ?? [] };
        GroupToolbarUserStateSession.SanitizeEntries(user, null);
        snapshot.Toolbars = user.Toolbars;
    }

    private static double PositiveFinite(double value)
        => double.IsNaN(value) || double.IsInfinity(value) || value < 0 ? 0 : value;
}
