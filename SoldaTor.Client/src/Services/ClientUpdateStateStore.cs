/*
 * Keeps per-channel update prompt decisions and background prefetch retry state in JSON files
 * under one updates root, plus one shared settings file for background download. Each public
 * method takes the instance lock, reads the channel's state through LoadCore, changes it and
 * writes it back through SaveCore, so read-modify-write cycles on one instance never interleave.
 * LoadCore falls back to a fresh default state when the file is missing, unreadable or has another
 * schema. Timestamps are stored as UTC round-trip ("O") strings and parsed back as universal time;
 * an unparsable timestamp is treated as absent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using SoldaTor.Client.Utils;
using Serilog;

namespace SoldaTor.Client.Services
{
    internal sealed class ClientUpdateStateStore
    {
        /// <summary>
        /// LoadCore ignores state files whose schemaVersion differs from this, and the next save
        /// overwrites them with a fresh state.
        /// </summary>
        private const int StateSchemaVersion = 1;
        private const string StateFileName = "client-state.json";
        private const string SettingsFileName = "client-update-settings.json";
        private const int SettingsSchemaVersion = 1;
        /// <summary>
        /// With the default, the third consecutive failure of the same version/hash pair starts the
        /// cooldown.
        /// </summary>
        private const int DefaultMaxPrefetchFailuresBeforeCooldown = 3;
        private static readonly TimeSpan DefaultRemindLaterInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// Used both as the retry cooldown and as the largest retry window IsPrefetchRetryDue will
        /// honour.
        /// </summary>
        private static readonly TimeSpan DefaultPrefetchCooldown = TimeSpan.FromHours(1);
        /// <summary>
        /// Serializes callers of this instance only; a second store on the same root or another
        /// process is not coordinated by it.
        /// </summary>
        private readonly object _syncRoot = new object();

        public ClientUpdateStateStore(string updatesRoot)
        {
            if (string.IsNullOrWhiteSpace(updatesRoot))
            {
                throw new ArgumentException("The updates root is required.", nameof(updatesRoot));
            }

            // Resolved once here, so a later change of the current directory does not move the
            // files.
            UpdatesRoot = Path.GetFullPath(updatesRoot);
        }

        public string UpdatesRoot { get; }
        internal string StatePath => GetStatePath("stable");

        /// <summary>
        /// Places the files in the per-user local application data folder.
        /// </summary>
        public static ClientUpdateStateStore CreateDefault()
        {
            return new ClientUpdateStateStore(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SoldaTor",
                "Updates"));
        }

        /// <summary>
        /// A skipped version stays suppressed until SkipVersion is replaced by RemindLater or
        /// ClearForVersion; a reminded version is suppressed only before RemindAfterUtc. Example:
        /// RemindLater at 10:00 UTC suppresses that version until 10:00 the next day. Both
        /// comparisons ignore case, and an unparsable reminder time means no suppression.
        /// </summary>
        public bool ShouldSuppressPrompt(string channel, string targetVersion, DateTimeOffset nowUtc)
        {
            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                if (string.Equals(state.SkippedVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return string.Equals(state.RemindVersion, targetVersion, StringComparison.OrdinalIgnoreCase) &&
                       DateTimeOffset.TryParse(
                           state.RemindAfterUtc,
                           CultureInfo.InvariantCulture,
                           DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                           out var remindAfter) &&
                       nowUtc < remindAfter;
            }
        }

        /// <summary>
        /// Returns true when no attempt is recorded or when now is earlier than the recorded
        /// attempt, so a future-dated stamp cannot block checks. Example: last attempt 08:00,
        /// interval 6h: 13:59 gives false, 14:00 gives true. A zero interval always allows a check.
        /// </summary>
        public bool ShouldRunAutomaticCheck(string channel, DateTimeOffset nowUtc, TimeSpan minimumInterval)
        {
            if (minimumInterval < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(minimumInterval));
            }

            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                if (!DateTimeOffset.TryParse(
                        state.LastAutomaticCheckAttemptUtc,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var lastAttempt))
                {
                    return true;
                }

                return nowUtc < lastAttempt || nowUtc - lastAttempt >= minimumInterval;
            }
        }

        /// <summary>
        /// Records the attempt time whatever the check's outcome; this is the stamp
        /// ShouldRunAutomaticCheck measures from.
        /// </summary>
        public void MarkAutomaticCheckAttempt(string channel, DateTimeOffset nowUtc)
        {
            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                state.LastAutomaticCheckAttemptUtc = nowUtc.UtcDateTime.ToString(
                    "O",
                    CultureInfo.InvariantCulture);
                SaveCore(channel, state);
            }
        }

        /// <summary>
        /// Not per channel. A missing or unreadable file yields true, but a readable file with
        /// another schema version yields false.
        /// </summary>
        public bool GetBackgroundDownloadEnabled()
        {
            lock (_syncRoot)
            {
                try
                {
                    var settingsPath = Path.Combine(UpdatesRoot, SettingsFileName);
                    if (!File.Exists(settingsPath))
                    {
                        return true;
                    }

                    var settings = UpdateJsonSerializer.Deserialize<ClientUpdateSettings>(
                        File.ReadAllBytes(settingsPath));
                    return settings.SchemaVersion == SettingsSchemaVersion &&
                           settings.BackgroundDownloadEnabled;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "读取后台更新设置失败，将默认开启后台准备更新包");
                    return true;
                }
            }
        }

        public bool HasNotifiedReadyVersion(string channel, string targetVersion)
        {
            lock (_syncRoot)
            {
                return string.Equals(
                    LoadCore(channel).NotifiedReadyVersion,
                    targetVersion,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        public void MarkNotifiedReadyVersion(string channel, string targetVersion)
        {
            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                state.NotifiedReadyVersion = targetVersion;
                SaveCore(channel, state);
            }
        }

        /// <summary>
        /// Returns false only when the same version and hash are already pending, no immediate
        /// retry was requested, and the cooldown has not passed. A new pair replaces the pending
        /// one with a reset failure count and returns true.
        /// </summary>
        public bool TryStartPrefetch(
            string channel,
            string targetVersion,
            string packageSha256,
            DateTimeOffset nowUtc,
            bool allowImmediateRetry = false)
        {
            if (string.IsNullOrWhiteSpace(targetVersion))
            {
                throw new ArgumentException("The target version is required.", nameof(targetVersion));
            }
            if (string.IsNullOrWhiteSpace(packageSha256))
            {
                throw new ArgumentException("The package SHA-256 is required.", nameof(packageSha256));
            }

            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                var isSamePending =
                    string.Equals(state.PendingPrefetchVersion, targetVersion, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(state.PendingPrefetchSha256, packageSha256, StringComparison.OrdinalIgnoreCase);

                // Retry cooldown: same candidate already failed recently — skip until the window elapses
                if (isSamePending && !allowImmediateRetry &&
                    !IsPrefetchRetryDue(state.NextPrefetchRetryAfterUtc, nowUtc, DefaultPrefetchCooldown))
                {
                    return false;
                }

                // A repeat start for the same pair writes nothing, so its failure count and retry
                // time survive and RecordPrefetchFailure keeps counting from them.
                if (!isSamePending)
                {
                    state.PendingPrefetchVersion = targetVersion;
                    state.PendingPrefetchSha256 = packageSha256;
                    state.ConsecutivePrefetchFailures = 0;
                    state.NextPrefetchRetryAfterUtc = null;
                    SaveCore(channel, state);
                }
                return true;
            }
        }

        /// <summary>
        /// A failure for a pair that is not pending makes that pair pending with a count of 1.
        /// Example with defaults: failures 1 and 2 leave no retry time; failure 3 sets the retry
        /// time to now plus one hour.
        /// </summary>
        public void RecordPrefetchFailure(
            string channel,
            string targetVersion,
            string packageSha256,
            DateTimeOffset nowUtc,
            int maxFailuresBeforeCooldown = DefaultMaxPrefetchFailuresBeforeCooldown,
            TimeSpan? cooldown = null)
        {
            if (maxFailuresBeforeCooldown < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxFailuresBeforeCooldown));
            }

            var cooldownWindow = cooldown ?? DefaultPrefetchCooldown;
            if (cooldownWindow < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(cooldown));
            }

            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                var isSamePending =
                    string.Equals(state.PendingPrefetchVersion, targetVersion, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(state.PendingPrefetchSha256, packageSha256, StringComparison.OrdinalIgnoreCase);
                state.PendingPrefetchVersion = targetVersion;
                state.PendingPrefetchSha256 = packageSha256;
                state.ConsecutivePrefetchFailures = isSamePending ? state.ConsecutivePrefetchFailures + 1 : 1;
                // Once the threshold is reached, every further failure pushes the retry time to
                // now plus the cooldown again.
                state.NextPrefetchRetryAfterUtc = state.ConsecutivePrefetchFailures >= maxFailuresBeforeCooldown
                    ? nowUtc.Add(cooldownWindow).UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
                    : null;
                SaveCore(channel, state);
            }
        }

        /// <summary>
        /// Discards an in-progress prefetch intent and its retry state.
        /// </summary>
        public void ClearPendingPrefetch(string channel)
        {
            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                // Returns without writing when there is nothing to clear, so no state file is
                // created just for this.
                if (state.PendingPrefetchVersion == null &&
                    state.PendingPrefetchSha256 == null &&
                    state.ConsecutivePrefetchFailures == 0 &&
                    state.NextPrefetchRetryAfterUtc == null)
                {
                    return;
                }
                state.PendingPrefetchVersion = null;
                state.PendingPrefetchSha256 = null;
                state.ConsecutivePrefetchFailures = 0;
                state.NextPrefetchRetryAfterUtc = null;
                SaveCore(channel, state);
            }
        }

        /// <summary>
        /// Whether a pending prefetch exists and its retry window has elapsed.
        /// </summary>
        public bool ShouldResumePendingPrefetch(string channel, DateTimeOffset nowUtc, TimeSpan? cooldownWindow = null)
        {
            // The window only caps how far ahead a stored retry time is believed; it does not
            // compute that time.
            var window = cooldownWindow ?? DefaultPrefetchCooldown;
            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                // A blank pending version counts as no pending prefetch.
                return !string.IsNullOrWhiteSpace(state.PendingPrefetchVersion)
                    && IsPrefetchRetryDue(state.NextPrefetchRetryAfterUtc, nowUtc, window);
            }
        }

        /// <summary>
        /// A missing or unparsable retry time means due. Example with now 12:00 and a one-hour
        /// window: 12:30 is not due yet, while 15:00 lies more than the window ahead and counts as
        /// due.
        /// </summary>
        private static bool IsPrefetchRetryDue(string nextRetry, DateTimeOffset nowUtc, TimeSpan maxWindow)
        {
            if (!DateTimeOffset.TryParse(
                    nextRetry,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var retryAfter))
            {
                return true;
            }

            // Clock skew protection: ignore a retry window that is unreasonably far ahead.
            return nowUtc >= retryAfter || retryAfter - nowUtc > maxWindow;
        }

        /// <summary>
        /// Rewrites the whole settings file with the current schema version.
        /// </summary>
        public void SetBackgroundDownloadEnabled(bool enabled)
        {
            lock (_syncRoot)
            {
                Directory.CreateDirectory(UpdatesRoot);
                var bytes = UpdateJsonSerializer.Serialize(new ClientUpdateSettings
                {
                    SchemaVersion = SettingsSchemaVersion,
                    BackgroundDownloadEnabled = enabled
                });
                WriteAtomic(Path.Combine(UpdatesRoot, SettingsFileName), bytes);
            }
        }

        /// <summary>
        /// Clears any reminder, so a version is either skipped or reminded, not both.
        /// </summary>
        public void SkipVersion(string channel, string targetVersion)
        {
            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                state.SkippedVersion = targetVersion;
                state.RemindVersion = null;
                state.RemindAfterUtc = null;
                SaveCore(channel, state);
            }
        }

        /// <summary>
        /// Clears any skipped version; the reminder expires 24 hours after nowUtc.
        /// </summary>
        public void RemindLater(string channel, string targetVersion, DateTimeOffset nowUtc)
        {
            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                state.SkippedVersion = null;
                state.RemindVersion = targetVersion;
                state.RemindAfterUtc = nowUtc.Add(DefaultRemindLaterInterval).UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
                SaveCore(channel, state);
            }
        }

        /// <summary>
        /// Only entries naming this version are cleared; the state is saved even when nothing
        /// changed.
        /// </summary>
        public void ClearForVersion(string channel, string targetVersion)
        {
            lock (_syncRoot)
            {
                var state = LoadCore(channel);
                if (string.Equals(state.SkippedVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
                {
                    state.SkippedVersion = null;
                }

                if (string.Equals(state.RemindVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
                {
                    state.RemindVersion = null;
                    state.RemindAfterUtc = null;
                }
                SaveCore(channel, state);
            }
        }

        /// <summary>
        /// Channel names are matched case-sensitively, so "Stable" throws. In LoadCore that
        /// exception is caught and defaults are returned, while SaveCore lets it propagate to the
        /// caller.
        /// </summary>
        internal string GetStatePath(string channel)
        {
            if (string.Equals(channel, "stable", StringComparison.Ordinal))
            {
                return Path.Combine(UpdatesRoot, StateFileName);
            }

            if (string.Equals(channel, "preview", StringComparison.Ordinal))
            {
                return Path.Combine(UpdatesRoot, "client-state-preview.json");
            }

            throw new ArgumentOutOfRangeException(nameof(channel), channel, "The update channel is not supported.");
        }

        private ClientUpdateState LoadCore(string channel)
        {
            try
            {
                var statePath = GetStatePath(channel);
                if (!File.Exists(statePath))
                {
                    return new ClientUpdateState();
                }

                var state = UpdateJsonSerializer.Deserialize<ClientUpdateState>(File.ReadAllBytes(statePath));
                // An unknown schema is not migrated; the next save replaces its content.
                if (state.SchemaVersion != StateSchemaVersion)
                {
                    Log.Warning("忽略不支持的客户端更新状态版本: {SchemaVersion}", state.SchemaVersion);
                    return new ClientUpdateState();
                }

                return state;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "读取客户端更新状态失败，将使用默认状态");
                return new ClientUpdateState();
            }
        }

        /// <summary>
        /// Stamps the current schema version before serializing, so a saved file always passes
        /// LoadCore's version check.
        /// </summary>
        private void SaveCore(string channel, ClientUpdateState state)
        {
            Directory.CreateDirectory(UpdatesRoot);
            state.SchemaVersion = StateSchemaVersion;
            var bytes = UpdateJsonSerializer.Serialize(state);
            var statePath = GetStatePath(channel);
            // A unique name per write keeps the CreateNew below from colliding with a temp file
            // left by an earlier failed write.
            var tempPath = statePath + ".tmp-" + Guid.NewGuid().ToString("N");
            WriteAtomic(statePath, bytes, tempPath);
        }

        private static void WriteAtomic(string path, byte[] bytes, string tempPath = null)
        {
            tempPath = tempPath ?? path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew fails rather than overwriting if the temp path already exists.
                using (var stream = new FileStream(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flushes through to disk before the swap, so the target is only replaced with
                    // fully written bytes.
                    stream.Flush(true);
                }

                // File.Replace needs an existing destination, so a first write uses Move instead;
                // the null argument means no backup copy is kept.
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            finally
            {
                // After a successful Replace or Move the temp file is gone; it remains only when a
                // step above failed.
                if (File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch
                    {
                        /* Temporary state file cleanup failure must not hide update recovery. */
                    }
                }
            }
        }
    }

    /// <summary>
    /// Serialized shape of one channel's state. With EmitDefaultValue false, null strings and a
    /// zero failure count are left out of the JSON.
    /// </summary>
    [DataContract]
    internal sealed class ClientUpdateState
    {
        /// <summary>
        /// The default matches StateSchemaVersion, so a fresh state passes LoadCore's check.
        /// </summary>
        [DataMember(Name = "schemaVersion", Order = 1)]
        public int SchemaVersion { get; set; } = 1;

        [DataMember(Name = "skippedVersion", Order = 2, EmitDefaultValue = false)]
        public string SkippedVersion { get; set; }

        [DataMember(Name = "remindVersion", Order = 3, EmitDefaultValue = false)]
        public string RemindVersion { get; set; }

        [DataMember(Name = "remindAfterUtc", Order = 4, EmitDefaultValue = false)]
        public string RemindAfterUtc { get; set; }

        [DataMember(Name = "lastAutomaticCheckAttemptUtc", Order = 5, EmitDefaultValue = false)]
        public string LastAutomaticCheckAttemptUtc { get; set; }

        [DataMember(Name = "notifiedReadyVersion", Order = 6, EmitDefaultValue = false)]
        public string NotifiedReadyVersion { get; set; }

        /// <summary>Release version for which background package prefetch was started (may be unfinished).</summary>
        [DataMember(Name = "pendingPrefetchVersion", Order = 7, EmitDefaultValue = false)]
        public string PendingPrefetchVersion { get; set; }

        [DataMember(Name = "pendingPrefetchSha256", Order = 8, EmitDefaultValue = false)]
        public string PendingPrefetchSha256 { get; set; }

        [DataMember(Name = "consecutivePrefetchFailures", Order = 9, EmitDefaultValue = false)]
        public int ConsecutivePrefetchFailures { get; set; }

        [DataMember(Name = "nextPrefetchRetryAfterUtc", Order = 10, EmitDefaultValue = false)]
        public string NextPrefetchRetryAfterUtc { get; set; }
    }

    /// <summary>
    /// Shared settings; a new instance means background download is enabled.
    /// </summary>
    [DataContract]
    internal sealed class ClientUpdateSettings
    {
        [DataMember(Name = "schemaVersion", Order = 1)]
        public int SchemaVersion { get; set; } = 1;

        [DataMember(Name = "backgroundDownloadEnabled", Order = 2)]
        public bool BackgroundDownloadEnabled { get; set; } = true;
    }
}
