/*
 * Keeps named, complete toolbar layouts in one user-scoped settings section. The constructor reads
 * that section once, keeps only profiles of the current schema that have a non-blank id, name and
 * layout, and normalizes each one it keeps. Each change (create, update, rename, delete) follows
 * the same path: deep-copy the held list into a draft, edit the draft, then hand it to Save. Save
 * writes the draft to the store and only afterwards makes it the held state, so a failed write
 * leaves both the store and memory unchanged. Callers only ever receive copies, so they cannot
 * alter the held profiles.
 */
using Alrato.Core.FsSettings;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldaTor.OperateWizard.State
{
    /// <summary>控件类型：用户工具条状态方案文档 作用：在同一作用域命名保存多套完整工具栏状态。</summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public sealed class GroupToolbarLayoutProfiles
    {
        /// <summary>
        /// Loading accepts a document only when its version equals this value exactly. Any other
        /// version, like a missing document, yields an empty profile list with no warning.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// May deserialize as null; the loader then treats it as an empty list.
        /// </summary>
        [JsonPropertyName("profiles")]
        public List<GroupToolbarLayoutProfile> Profiles { get; set; } = new List<GroupToolbarLayoutProfile>();
    }

    /// <summary>控件类型：用户工具条状态方案 作用：承载稳定标识、显示名称和完整栏状态快照。</summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public sealed class GroupToolbarLayoutProfile
    {
        /// <summary>
        /// Unique under ordinal comparison within the held list. Loading keeps the first profile
        /// with a given id and drops later ones, and new profiles get a fresh GUID.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Stored trimmed. Only ValidateName keeps names unique ignoring case, so loading does not
        /// drop duplicate names.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("layout")]
        public GroupToolbarLayoutSnapshot Layout { get; set; } = new GroupToolbarLayoutSnapshot();

        /// <summary>作用：返回方案标识、名称和状态值完全独立的副本。</summary>
        public GroupToolbarLayoutProfile Copy() => new GroupToolbarLayoutProfile
        {
            Id = Id,
            Name = Name,
            Layout = Layout.Copy()
        };
    }

    /// <summary>控件类型：工具条布局快照 作用：保存绘图尺寸与完整用户状态。</summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public sealed class GroupToolbarLayoutSnapshot
    {
        /// <summary>
        /// Sanitize maps NaN, infinities and negative values of this and the height to 0.
        /// </summary>
        [JsonPropertyName("drawingWidthDip")]
        public double DrawingWidthDip { get; set; }

        [JsonPropertyName("drawingHeightDip")]
        public double DrawingHeightDip { get; set; }

        [JsonPropertyName("toolbars")]
        public List<GroupToolbarUserStateEntry> Toolbars { get; set; } = new List<GroupToolbarUserStateEntry>();

        /// <summary>作用：生成独立于当前状态与原方案的快照副本。</summary>
        public GroupToolbarLayoutSnapshot Copy() => new GroupToolbarLayoutSnapshot
        {
            DrawingWidthDip = DrawingWidthDip,
            DrawingHeightDip = DrawingHeightDip,
            Toolbars = (Toolbars ?? new List<GroupToolbarUserStateEntry>()).Where(entry => entry != null)
                .Select(GroupToolbarUserStateSession.CopyEntry).ToList()
        };
    }

    /// <summary>控件类型：工具条布局方案会话 作用：通过作用域设置存储命名保存多栏状态。</summary>
    public sealed class GroupToolbarLayoutProfileSession
    {
        /// <summary>
        /// Section name used for both loading and saving, always in the user scope.
        /// </summary>
        public const string SectionKey = "operateWizard.groupToolbarLayouts";
        public const int MaximumNameLength = 64;

        private readonly IScopedSettingsStore _settingsStore;
        /// <summary>
        /// Only Save replaces this, as a whole and after a successful write. After construction its
        /// profiles are never edited in place.
        /// </summary>
        private GroupToolbarLayoutProfiles _state = new GroupToolbarLayoutProfiles();

        public GroupToolbarLayoutProfileSession(IScopedSettingsStore settingsStore)
        {
            _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
            try
            {
                // Load failures are logged and surfaced through LoadWarning; the session still
                // builds with whatever profiles it had accepted before the exception, but every
                // save then fails, so stored profiles that could not be read are never overwritten.
                var loaded = settingsStore.LoadSection<GroupToolbarLayoutProfiles>(SettingsScope.User, SectionKey);
                // A null document or another version skips loading entirely and leaves LoadWarning
                // unset.
                if (loaded?.SchemaVersion == GroupToolbarLayoutProfiles.CurrentSchemaVersion)
                {
                    // Ordinal, so ids that differ only in letter case count as different profiles.
                    var identities = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var profile in loaded.Profiles ?? new List<GroupToolbarLayoutProfile>())
                    {
                        // Because of short-circuiting, the id is recorded only after the other
                        // checks pass. An invalid profile therefore does not block a later valid
                        // one with the same id.
                        if (profile == null || string.IsNullOrWhiteSpace(profile.Id) || string.IsNullOrWhiteSpace(profile.Name)
                            || profile.Layout == null || !identities.Add(profile.Id)) continue;
                        var safe = profile.Copy();
                        // Trimmed here as well as on save, so names compare the same way whichever
                        // path stored them.
                        safe.Name = safe.Name.Trim();
                        Sanitize(safe.Layout);
                        _state.Profiles.Add(safe);
                    }
                }
            }
            catch (Exception exception)
            {
                LoadWarning = "工具条布局方案读取失败，当前工作布局仍可使用。";
                Log.Warning(exception, "读取分组工具条布局方案失败");
            }
        }

        /// <summary>作用：解析方案文档失败提示；不向视图暴露异常详情。</summary>
        public string LoadWarning { get; }

        /// <summary>作用：返回当前方案集合的独立副本。</summary>
        public IReadOnlyList<GroupToolbarLayoutProfile> GetProfiles() =>
            _state.Profiles.Select(profile => profile.Copy()).ToList();

        /// <summary>作用：按稳定标识查找方案，并返回调用方可独立修改副本。</summary>
        public GroupToolbarLayoutProfile Find(string id) => _state.Profiles.FirstOrDefault(profile => profile.Id == id)?.Copy();

        /// <summary>作用：校验并使用原始完整快照创建一个新用户方案。</summary>
        public bool SaveNew(string name, GroupToolbarLayoutSnapshot layout, out string warning)
        {
            // No id is excluded, so any held profile whose name matches ignoring case blocks the
            // new one.
            if (!ValidateName(name, null, out warning)) return false;
            var draft = CopyState();
            var saved = layout.Copy();
            Sanitize(saved);
            // Format "N" gives 32 hex digits without hyphens.
            draft.Profiles.Add(new GroupToolbarLayoutProfile { Id = Guid.NewGuid().ToString("N"), Name = name.Trim(), Layout = saved });
            return Save(draft, "create", out warning);
        }

        /// <summary>作用：只替换指定方案的布局，不改变其名称或标识。</summary>
        public bool Update(string id, GroupToolbarLayoutSnapshot layout, out string warning) =>
            Edit(id, "update", profile =>
            {
                // Copying keeps later changes to the caller's snapshot out of the stored profile.
                profile.Layout = layout.Copy();
                Sanitize(profile.Layout);
            }, out warning);

        /// <summary>作用：重命名指定方案并保留其布局。</summary>
        public bool Rename(string id, string name, out string warning)
        {
            // Passing the profile's own id lets a rename change only letter case, e.g. "Main" to
            // "main". The name is checked before the id, so a clash warning can come back even for
            // a profile that no longer exists.
            if (!ValidateName(name, id, out warning)) return false;
            return Edit(id, "rename", profile => profile.Name = name.Trim(), out warning);
        }

        /// <summary>作用：删除指定方案并提交，失败时保持先前方案。</summary>
        public bool Delete(string id, out string warning)
        {
            var draft = CopyState();
            // Zero removed means the id is unknown, and nothing is written.
            if (draft.Profiles.RemoveAll(profile => profile.Id == id) == 0)
            {
                warning = "所选布局方案已不存在，请重新选择。";
                return false;
            }
            return Save(draft, "delete", out warning);
        }

        /// <summary>
        /// Applies the edit to the matching profile in a deep-copied draft, so a missing id or a
        /// failed save never touches the held state.
        /// </summary>
        private bool Edit(string id, string operation, Action<GroupToolbarLayoutProfile> edit, out string warning)
        {
            var draft = CopyState();
            var profile = draft.Profiles.FirstOrDefault(item => item.Id == id);
            if (profile == null)
            {
                warning = "所选布局方案已不存在，请重新选择。";
                return false;
            }
            edit(profile);
            return Save(draft, operation, out warning);
        }

        /// <summary>
        /// Sets warning to null when the trimmed name has 1 to MaximumNameLength characters and no
        /// other held profile uses it ignoring case. For example, "  Shop A  " becomes "Shop A"
        /// (length 6) and passes unless "shop a" exists. The comparison runs against the held
        /// state, not a draft.
        /// </summary>
        private bool ValidateName(string name, string exceptId, out string warning)
        {
            var normalized = name?.Trim() ?? string.Empty;
            if (normalized.Length == 0 || normalized.Length > MaximumNameLength)
                warning = string.Format(CultureInfo.CurrentCulture, "请输入 1～{0} 个字符的方案名称。", MaximumNameLength);
            else if (_state.Profiles.Any(profile => profile.Id != exceptId
                && string.Equals(profile.Name, normalized, StringComparison.OrdinalIgnoreCase)))
                warning = "已有同名布局方案，请换一个名称，或使用“更新所选方案”。";
            else warning = null;
            return warning == null;
        }

        private bool Save(GroupToolbarLayoutProfiles draft, string operation, out string warning)
        {
            // A load failure blocks every write.
            if (LoadWarning != null)
            {
                warning = "布局方案读取失败，暂不能保存方案修改，已存方案保持不变。";
                return false;
            }
            try
            {
                _settingsStore.SaveSection(SettingsScope.User, SectionKey, draft);
                // Assigned only after SaveSection returns, so an exception leaves the previous
                // profiles in memory.
                _state = draft;
                warning = null;
                return true;
            }
            catch (Exception exception)
            {
                warning = "布局方案保存失败，原有方案已保留，请稍后重试。";
                Log.Warning(exception, "保存分组工具条布局方案失败 Operation={Operation}", operation);
                return false;
            }
        }

        /// <summary>
        /// Deep copy of every profile; the new document's schema version comes from its default.
        /// </summary>
        private GroupToolbarLayoutProfiles CopyState() => new GroupToolbarLayoutProfiles
        {
            Profiles = _state.Profiles.Select(profile => profile.Copy()).ToList()
        };

        private static void Sanitize(GroupToolbarLayoutSnapshot snapshot)
        {
            snapshot.DrawingWidthDip = PositiveFinite(snapshot.DrawingWidthDip);
            snapshot.DrawingHeightDip = PositiveFinite(snapshot.DrawingHeightDip);
            // Wraps the entries in a user-state document so the shared entry sanitizer can run on
            // them, then takes back whatever list that document holds afterwards.
            var state = new GroupToolbarUserState { Toolbars = snapshot.Toolbars ?? new List<GroupToolbarUserStateEntry>() };
            GroupToolbarUserStateSession.SanitizeEntries(state);
            snapshot.Toolbars = state.Toolbars;
        }

        /// <summary>
        /// Examples: -5 gives 0, NaN gives 0, 0 stays 0 and 120.5 stays 120.5.
        /// </summary>
        private static double PositiveFinite(double value) => double.IsNaN(value) || double.IsInfinity(value) || value < 0 ? 0 : value;
    }
}
