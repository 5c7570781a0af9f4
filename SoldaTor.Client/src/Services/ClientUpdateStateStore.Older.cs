/*
 * Keeps per-channel update prompt state, plus one shared background-download setting, as small
 * JSON files under a single root folder. Each public state method takes _syncRoot, reads the
 * channel's file through LoadCore, changes some fields and writes the file back through SaveCore,
 * so fields the call does not touch are preserved. Reads fall back to an empty ClientUpdateState
 * when the file is missing, unreadable or carries another schema version. Writes go to a uniquely
 * named temp file, which WriteAtomic then swaps into place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using SoldaTor.Client.Utils;
using Serilog;

namespace SoldaTor.Client.Services;

/// <summary>
/// Timestamps are stored as strings in round-trip "O" format and parsed on read. Because
/// EmitDefaultValue is off, null fields are left out of the JSON.
/// </summary>
[DataContract]
internal sealed class ClientUpdateState
{
    [DataMember(Name = "schemaVersion", Order = 1)]
    public int SchemaVersion { get; set; } = 1;

    [DataMember(Name = "skippedVersion", Order = 2, EmitDefaultValue = false)]
    public string? SkippedVersion { get; set; }

    [DataMember(Name = "remindVersion", Order = 3, EmitDefaultValue = false)]
    public string? RemindVersion { get; set; }

    [DataMember(Name = "remindAfterUtc", Order = 4, EmitDefaultValue = false)]
    public string? RemindAfterUtc { get; set; }

    [DataMember(Name = "lastAutomaticCheckAttemptUtc", Order = 5, EmitDefaultValue = false)]
    public string? LastAutomaticCheckAttemptUtc { get; set; }
}

[DataContract]
internal sealed class ClientUpdateSettings
{
    [DataMember(Name = "schemaVersion", Order = 1)]
    public int SchemaVersion { get; set; } = 1;

    [DataMember(Name = "backgroundDownloadEnabled", Order = 2)]
    public bool BackgroundDownloadEnabled { get; set; }
}

internal sealed class ClientUpdateStateStore
{
    /// <summary>
    /// LoadCore discards any state file whose schemaVersion differs from this value, and SaveCore
    /// stamps this value on every write.
    /// </summary>
    private const int StateSchemaVersion = 1;
    private const string StateFileName = "client-state.json";
    private const string SettingsFileName = "client-update-settings.json";
    private const int SettingsSchemaVersion = 1;
    private static readonly TimeSpan DefaultRemindLaterInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Serializes the read-modify-write sequences of this instance only. It does not coordinate
    /// with other processes or other store instances on the same folder.
    /// </summary>
    private readonly object _syncRoot = new();

    public ClientUpdateStateStore(string updatesRoot)
    {
        if (string.IsNullOrWhiteSpace(updatesRoot))
            throw new ArgumentException("The updates root is required.", nameof(updatesRoot));

        UpdatesRoot = Path.GetFullPath(updatesRoot);
    }

    public string UpdatesRoot { get; }

    internal string StatePath => GetStatePath("stable");

    public static ClientUpdateStateStore CreateDefault()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoldaTor",
            "Updates");
        return new ClientUpdateStateStore(root);
    }

    /// <summary>
    /// Returns true when the target was skipped, or when it was deferred and the deferral has not
    /// expired. Version names are compared ignoring case, and a missing or unparsable
    /// RemindAfterUtc means no suppression. Example: RemindLater at 10:00 UTC stores 10:00 the next
    /// day, so a check at 09:59 that day is suppressed and one at 10:00 is not.
    /// </summary>
    public bool ShouldSuppressPrompt(string channel, string targetVersion, DateTimeOffset nowUtc)
    {
        lock (_syncRoot)
        {
            var state = LoadCore(channel);
            if (string.Equals(state.SkippedVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
                return true;

            return string.Equals(state.RemindVersion, targetVersion, StringComparison.OrdinalIgnoreCase) &&
                DateTimeOffset.TryParse(
                    state.RemindAfterUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var remindAfterUtc) &&
                nowUtc < remindAfterUtc;
        }
    }

    /// <summary>
    /// Returns true when no attempt is recorded, when nowUtc is earlier than the recorded attempt
    /// (the clock moved back), or when at least minimumInterval has passed. Example: with the last
    /// attempt at 08:00 and a 6 h interval, 13:59 gives false and 14:00 gives true. A zero interval
    /// always gives true.
    /// </summary>
    public bool ShouldRunAutomaticCheck(string channel, DateTimeOffset nowUtc, TimeSpan minimumInterval)
    {
        if (minimumInterval < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(minimumInterval));

        lock (_syncRoot)
        {
            var state = LoadCore(channel);
            if (!DateTimeOffset.TryParse(
                    state.LastAutomaticCheckAttemptUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var lastAttemptUtc)) {
                return true;
            }

            return nowUtc < lastAttemptUtc || nowUtc - lastAttemptUtc >= minimumInterval;
        }
    }

    /// <summary>
    /// Reloads the full state first, so the skip and remind fields survive this write.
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
    /// A missing file, a schema mismatch or any read or parse error all yield false, so the feature
    /// stays off unless it was saved as on.
    /// </summary>
    public bool GetBackgroundDownloadEnabled()
    {
        lock (_syncRoot)
        {
            try
            {
                var settingsPath = Path.Combine(UpdatesRoot, SettingsFileName);
                if (!File.Exists(settingsPath)) return false;

                var settings = UpdateJsonSerializer.Deserialize<ClientUpdateSettings>(
                    File.ReadAllBytes(settingsPath));
                return settings.SchemaVersion == SettingsSchemaVersion &&
                    settings.BackgroundDownloadEnabled;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "读取后台更新设置失败，将使用关闭状态");
                return false;
            }
        }
    }

    /// <summary>
    /// Unlike the getter, IO errors here reach the caller.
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
    /// Clearing the remind fields leaves the skip as the only suppression for this channel.
    /// RemindLater clears the skip in the same way.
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

    public void RemindLater(string channel, string targetVersion, DateTimeOffset nowUtc)
    {
        lock (_syncRoot)
        {
            var state = LoadCore(channel);
            state.SkippedVersion = null;
            state.RemindVersion = targetVersion;
            // The deadline is the caller's time plus 24 hours, converted to UTC before formatting
            // so that the stored string ends in Z.
            state.RemindAfterUtc = nowUtc.Add(DefaultRemindLaterInterval)
                .UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
            SaveCore(channel, state);
        }
    }

    /// <summary>
    /// Clears skip or remind entries only when they name targetVersion. The file is saved even when
    /// nothing matched, which creates it if it was absent.
    /// </summary>
    public void ClearForVersion(string channel, string targetVersion)
    {
        lock (_syncRoot)
        {
            var state = LoadCore(channel);
            if (string.Equals(state.SkippedVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
                state.SkippedVersion = null;

            if (string.Equals(state.RemindVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
            {
                state.RemindVersion = null;
                state.RemindAfterUtc = null;
            }

            SaveCore(channel, state);
        }
    }

    internal string GetStatePath(string channel)
    {
        // Channel names are matched case-sensitively, and any value other than these two throws.
        if (string.Equals(channel, "stable", StringComparison.Ordinal))
            return Path.Combine(UpdatesRoot, StateFileName);
        if (string.Equals(channel, "preview", StringComparison.Ordinal))
            return Path.Combine(UpdatesRoot, "client-state-preview.json");
        throw new ArgumentOutOfRangeException(nameof(channel), channel, "The update channel is not supported.");
    }

    /// <summary>
    /// An unsupported channel also throws inside this try and yields defaults. Read-only callers
    /// therefore get defaults, while SaveCore lets the same exception reach the caller.
    /// </summary>
    private ClientUpdateState LoadCore(string channel)
    {
        try
        {
            var statePath = GetStatePath(channel);
            if (!File.Exists(statePath)) return new ClientUpdateState();

            var state = UpdateJsonSerializer.Deserialize<ClientUpdateState>(File.ReadAllBytes(statePath));
            // The file is ignored rather than migrated, and the next save overwrites it with
            // version 1.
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

    private void SaveCore(string channel, ClientUpdateState state)
    {
        Directory.CreateDirectory(UpdatesRoot);
        state.SchemaVersion = StateSchemaVersion;
        var bytes = UpdateJsonSerializer.Serialize(state);
        var statePath = GetStatePath(channel);
        // The temp file sits next to the target so the later replace or move stays on one volume.
        // The GUID keeps concurrent writers from colliding on the temp name.
        var tempPath = statePath + ".tmp-" + Guid.NewGuid().ToString("N");
        WriteAtomic(statePath, bytes, tempPath);
    }

    private static void WriteAtomic(string path, byte[] bytes, string? tempPath = null)
    {
        tempPath ??= path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(
                       tempPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the swap, so the swap does not
                // publish data that is still held only in OS buffers.
                stream.Flush(true);
            }

            // File.Replace needs an existing destination, hence File.Move on the first write. The
            // null argument means no backup copy is kept.
            if (File.Exists(path))
                File.Replace(tempPath, path, null);
            else
                File.Move(tempPath, path);
        }
        finally
        {
            // After a successful swap the temp name no longer exists. It remains only if writing
            // or swapping failed, and a failed delete is swallowed so it does not mask that
            // exception.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch { /* best effort cleanup */ }
            }
        }
    }
}
