/*
 * Stores two preview preferences for this machine in one JSON file under the current user's local
 * application data: a background colour and a panel preview display mode. Both readers go through
 * ReadSettings. They fall back to a default when the file is missing or malformed, or when an
 * entry is invalid, and they log instead of throwing. Both writers go through UpdateSettings. It
 * rereads the whole file under a process-wide lock, changes one property, writes a temporary file
 * and swaps it in, so saving one preference keeps the other.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using Serilog;
using SoldaTor.PublicLibrary.Wpf;

namespace SoldaTor.Client.Services;

/// <summary>
/// 本机 DWG 图纸预览偏好仓库。
/// </summary>
/// <remarks>
/// <para>与 HttpApi 保存的业务设置严格分离。</para>
/// <para>该文件只属于当前 Windows 用户与当前电脑，避免背景显示偏好跟随员工账号污染其他终端。</para>
/// </remarks>
internal sealed class DwgPreviewPreferences
{
    /// <summary>
    /// Static, so every instance in the process shares one lock, even when the instances point at
    /// different paths; it does not coordinate separate processes.
    /// </summary>
    private static readonly object SettingsGate = new();
    private readonly string _settingsPath;

    /// <summary>初始化本机预览偏好仓库。</summary>
    /// <param name="settingsPath">仅供测试覆盖的设置文件绝对路径。</param>
    public DwgPreviewPreferences(string? settingsPath = null)
    {
        _settingsPath = settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoldaTor",
            "LightningCAD",
            "DwgPreview",
            "preview_settings.json");
    }

    /// <summary>读取首选 DWG 背景颜色。</summary>
    /// <param name="fallback">尚无首选项或首选项无效时采用的背景颜色。</param>
    /// <returns>用户保存的有效 RGB 颜色；异常或无有效记录时返回 <paramref name="fallback"/>。</returns>
    public Color Load(Color fallback)
    {
        try
        {
            // ReadSettings turns a missing file or bad JSON into empty settings, but other I/O
            // errors reach the catch below.
            var color = ReadSettings().BackgroundColor;
            if (!string.IsNullOrWhiteSpace(color))
            {
                // An unparsable string throws here and ends up returning fallback through the
                // catch.
                var converted = ColorConverter.ConvertFromString(color);
                // Only fully opaque colours are accepted; a stored "#80FF0000" parses with A=128
                // and is ignored.
                if (converted is Color parsed && parsed.A == 255)
                    return parsed;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取 DWG 预览首选背景颜色失败，采用默认背景色: {SettingsPath}", _settingsPath);
        }

        return fallback;
    }

    /// <summary>读取首选板材预览显示方式。</summary>
    /// <returns>用户保存的显示方式；无记录或已损坏时返回默认显示方式。</returns>
    public PanelPreviewDisplayMode LoadPanelPreviewMode()
    {
        try
        {
            var setting = ReadSettings().PanelPreviewMode;
            // TryParse also accepts numeric text such as "42", so IsDefined is needed to reject
            // numbers that name no member.
            if (Enum.TryParse<PanelPreviewDisplayMode>(setting, out var mode) && Enum.IsDefined(typeof(PanelPreviewDisplayMode), mode))
                return mode;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取板材图纸预览偏好失败，采用默认显示方式: {SettingsPath}", _settingsPath);
        }

        // A null or empty setting fails TryParse and lands here, returning the enum's zero value.
        return default;
    }

    /// <summary>保存首选 DWG 背景颜色。</summary>
    /// <param name="color">完全不透明的背景 RGB 颜色。</param>
    /// <exception cref="IOException">无法替换本机设置文件。</exception>
    /// <exception cref="UnauthorizedAccessException">当前账户无本机设置目录写入权限。</exception>
    public void Save(Color color)
    {
        // Alpha is dropped: R=255, G=128, B=0 is stored as "#FF8000", which Load reads back with
        // A=255.
        UpdateSettings(settings => settings.BackgroundColor = $"#{color.R:X2}{color.G:X2}{color.B:X2}");
    }

    /// <summary>保存首选板材预览显示方式。</summary>
    /// <param name="mode">用户在控件菜单中选择、且应用自身支持的显示方式。</param>
    /// <exception cref="IOException">无法替换本机设置文件。</exception>
    /// <exception cref="UnauthorizedAccessException">当前账户无本机设置目录写入权限。</exception>
    public void SavePanelPreviewMode(PanelPreviewDisplayMode mode)
    {
        UpdateSettings(settings => settings.PanelPreviewMode = mode.ToString());
    }

    private Settings ReadSettings()
    {
        if (!File.Exists(_settingsPath))
            return new Settings();
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsPath)) ?? new Settings();
        }
        catch (JsonException ex)
        {
            Log.Warning(ex, "DWG 预览偏好格式无效: {SettingsPath}", _settingsPath);
            return new Settings();
        }
    }

    /// <summary>原子更新设置文件，避免并发或中断产生半写入状态。</summary>
    private void UpdateSettings(Action<Settings> update)
    {
        lock (SettingsGate)
        {
            // A unique suffix keeps a leftover temporary file from an earlier failed save from
            // colliding with this one.
            var temporaryPath = _settingsPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // The file is reread inside the lock, so a concurrent save from this process is
                // not overwritten with stale values.
                var settings = ReadSettings();
                update(settings);
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings));
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(_settingsPath))
                {
                    File.Replace(temporaryPath, _settingsPath, null);
                }
                else
                {
                    File.Move(temporaryPath, _settingsPath);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "保存 DWG 预览偏好失败: {SettingsPath}", _settingsPath);
                throw;
            }
            finally
            {
                try
                {
                    // After a successful replace or move the temporary file is gone; it only
                    // remains when the write succeeded but the swap failed.
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch (Exception ex)
                {
                    // Cleanup errors are swallowed so they cannot replace the exception that was
                    // rethrown above.
                    Log.Warning(ex, "清理 DWG 预览偏好临时文件失败: {TemporaryPath}", temporaryPath);
                }
            }
        }
    }

    /// <summary>
    /// Both values are kept as text, so an unknown mode name is dropped by the readers' own checks
    /// rather than by JSON deserialization.
    /// </summary>
    private sealed class Settings
    {
        public string? BackgroundColor { get; set; }
        public string? PanelPreviewMode { get; set; }
    }
}
