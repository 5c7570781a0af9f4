/*
 * Persists the chosen update channel as a small versioned JSON file under an updates folder. Reads
 * fall back to the default state on any problem, and writes go through a temporary file that
 * replaces the old one. A lock serialises loads and saves within one store instance.
 */
using SoldaTor.Client.Utils;
using SoldaTor.Update.Contracts;
using Serilog;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace SoldaTor.Client.Services;

/// <summary>
/// The defaults, schema 1 and "stable", are returned whenever the file is missing, unreadable or
/// carries another schema version.
/// </summary>
[DataContract]
internal sealed class ClientUpdateChannelState
{
    [DataMember(Name = "schemaVersion", Order = 1)]
    public int SchemaVersion { get; set; } = 1;

    [DataMember(Name = "selectedChannel", Order = 2)]
    public string SelectedChannel { get; set; } = "stable";
}

internal sealed class ClientUpdateChannelStore
{
    private const int StateSchemaVersion = 1;
    private const string StateFileName = "client-channel.json";

    private readonly object _syncRoot = new();

    public ClientUpdateChannelStore(string updatesRoot)
    {
        if (string.IsNullOrWhiteSpace(updatesRoot))
        {
            throw new ArgumentException("The updates root is required.", nameof(updatesRoot));
        }

        // Normalised once here, so a relative root is resolved against the current directory at
        // construction.
        UpdatesRoot = Path.GetFullPath(updatesRoot);
    }

    public string UpdatesRoot { get; }

    internal string StatePath => Path.Combine(UpdatesRoot, StateFileName);

    public static ClientUpdateChannelStore CreateDefault()
    {
        return new ClientUpdateChannelStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoldaTor",
            "Updates"));
    }

    public string GetSelectedChannel()
    {
        lock (_syncRoot)
        {
            // The stored text is not returned as is; it goes through
            // UpdateChannelResolver.Resolve, and the resolved Channel is returned.
            return UpdateChannelResolver.Resolve(LoadCore().SelectedChannel).Channel;
        }
    }

    public void SetSelectedChannel(string channel)
    {
        // Validated before locking, so an unsupported channel throws and the file stays untouched.
        if (!UpdateContractConstants.IsSupportedChannel(channel))
        {
            throw new ArgumentOutOfRangeException(nameof(channel), channel, "The update channel is not supported.");
        }

        lock (_syncRoot)
        {
            // A fresh state is written each time, so only the channel and the current schema
            // version persist.
            SaveCore(new ClientUpdateChannelState { SelectedChannel = channel });
        }
    }

    private ClientUpdateChannelState LoadCore()
    {
        try
        {
            if (!File.Exists(StatePath))
            {
                return new ClientUpdateChannelState();
            }

            var state = UpdateJsonSerializer.Deserialize<ClientUpdateChannelState>(File.ReadAllBytes(StatePath));
            // A file from another schema version is ignored rather than migrated.
            if (state.SchemaVersion != StateSchemaVersion)
            {
                Log.Warning("忽略不支持的更新通道设置版本: {SchemaVersion}", state.SchemaVersion);
                return new ClientUpdateChannelState();
            }

            return state;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取更新通道设置失败，将使用稳定通道");
            return new ClientUpdateChannelState();
        }
    }

    private void SaveCore(ClientUpdateChannelState state)
    {
        Directory.CreateDirectory(UpdatesRoot);
        state.SchemaVersion = StateSchemaVersion;

        var bytes = UpdateJsonSerializer.Serialize(state);
        // A unique temp name in the same folder keeps the later replace or move on one volume and
        // avoids clashing with another save.
        var temp = StatePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the swap, so the state file is never
                // left half-written.
                stream.Flush(true);
            }

            if (File.Exists(StatePath))
            {
                // File.Replace requires an existing destination, which is why Move is used for the
                // first save.
                File.Replace(temp, StatePath, null);
            }
            else
            {
                File.Move(temp, StatePath);
            }
        }
        finally
        {
            // Cleans up a leftover temp when writing or swapping failed; after success the temp no
            // longer exists.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch { }
            }
        }
    }
}
