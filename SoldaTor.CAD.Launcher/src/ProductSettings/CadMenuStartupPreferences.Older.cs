/*
 * Stores the per-user choice of whether the ribbon and the classic menu load at CAD startup, as
 * DWORD values under one HKCU registry key. Read opens the key read-only and reads each value
 * separately, so a failure on one field defaults that field to enabled and keeps the other. When
 * the classic-menu value is absent, an older text file in the user's AppData SoldaTor folder is
 * consulted instead. Unreadable, missing or invalid data resolves to enabled, and warnings go to
 * an optional callback. Write creates the key if needed and stores 1 or 0.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace SoldaTor.ProductSettings;

internal enum CadMenuStartupOption
{
    Ribbon,
    ClassicMenu
}

/// <summary>
/// Immutable result of one Read. ReadError holds the last read failure message, or null when every
/// read succeeded.
/// </summary>
internal sealed class CadMenuStartupSnapshot
{
    internal CadMenuStartupSnapshot(bool loadRibbon, bool loadClassicMenu, string readError = null)
    {
        LoadRibbon = loadRibbon;
        LoadClassicMenu = loadClassicMenu;
        ReadError = readError;
    }

    internal bool LoadRibbon { get; }
    internal bool LoadClassicMenu { get; }
    internal string ReadError { get; }
}

internal interface ICadMenuStartupPreferences
{
    CadMenuStartupSnapshot Read();
    void Write(CadMenuStartupOption option, bool enabled);
}

internal sealed class CadMenuStartupPreferences : ICadMenuStartupPreferences
{
    internal const string RegistryPath = @"Software\FsLightning\LightningCAD\CadMenuStartup";
    internal const string RibbonValueName = "LoadRibbonOnStartup";
    internal const string ClassicMenuValueName = "LoadClassicMenuOnStartup";
    internal const string LegacyFileName = "classic-menu-startup.txt";

    private readonly string _registryPath;
    private readonly string _legacyDirectory;
    private readonly Action<string> _reportWarning;

    internal CadMenuStartupPreferences(Action<string> reportWarning = null)
        : this(RegistryPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldaTor"), reportWarning)
    {
    }

    /// <summary>
    /// Lets callers point at another registry path and legacy folder than the defaults above.
    /// </summary>
    internal CadMenuStartupPreferences(string registryPath, string legacyDirectory, Action<string> reportWarning = null)
    {
        _registryPath = registryPath;
        _legacyDirectory = legacyDirectory;
        _reportWarning = reportWarning;
    }

    public CadMenuStartupSnapshot Read()
    {
        RegistryKey key;
        try
        {
            // Returns null when the key does not exist. ReadValue then yields null for both names,
            // so the ribbon defaults to enabled and the classic menu falls back to the legacy
            // file.
            key = Registry.CurrentUser.OpenSubKey(_registryPath, writable: false);
        }
        catch (Exception ex) when (
            ex is IOException
            || ex is UnauthorizedAccessException
            || ex is SecurityException)
        {
            _reportWarning?.Invoke("读取 CAD 启动菜单偏好失败，按默认开启处理: " + ex.Message);
            // Failing to open the key at all reports both options as enabled, with the error
            // message attached.
            return new CadMenuStartupSnapshot(true, true, ex.Message);
        }

        using (key)
        {
            string readError = null;
            bool loadRibbon = ReadField(() => ReadValue(key, RibbonValueName) ?? true, RibbonValueName, ref readError);
            // Each field has its own guard. If reading the classic-menu value fails, the ribbon
            // result is kept, and readError holds the message of the later failure.
            bool loadClassicMenu = ReadField(() => ReadValue(key, ClassicMenuValueName) ?? ReadLegacyClassicMenu(), ClassicMenuValueName, ref readError);
            return new CadMenuStartupSnapshot(loadRibbon, loadClassicMenu, readError);
        }
    }

    public void Write(CadMenuStartupOption option, bool enabled)
    {
        string valueName;
        switch (option)
        {
            case CadMenuStartupOption.Ribbon:
                valueName = RibbonValueName;
                break;
            case CadMenuStartupOption.ClassicMenu:
                valueName = ClassicMenuValueName;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(option));
        }

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(_registryPath, writable: true)
            ?? throw new IOException("无法打开 CAD 启动菜单偏好的保存位置。");
        key.SetValue(valueName, enabled ? 1 : 0, RegistryValueKind.DWord);
    }

    private bool? ReadValue(RegistryKey key, string name)
    {
        // Environment-variable names are not expanded, so any string value is compared as stored.
        object value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value == null)
            return null;
        // Only a DWORD equal to 0 or 1 counts as valid. Any other number or value kind yields
        // true, with a warning, and the stored value is left as it is.
        if (key.GetValueKind(name) == RegistryValueKind.DWord && value is int number && (number == 0 || number == 1))
            return number == 1;

        _reportWarning?.Invoke("CAD 启动菜单偏好 " + name + " 值非法，按默认开启处理，未写回覆盖原值。");
        return true;
    }

    /// <summary>
    /// Catches only IO, access and security exceptions. Other exceptions from the delegate
    /// propagate out of Read.
    /// </summary>
    private bool ReadField(Func<bool> read, string name, ref string readError)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (
            ex is IOException
            || ex is UnauthorizedAccessException
            || ex is SecurityException)
        {
            readError = ex.Message;
            _reportWarning?.Invoke("读取 CAD 启动菜单偏好 " + name + " 失败，此项按默认开启处理: " + ex.Message);
            return true;
        }
    }

    private bool ReadLegacyClassicMenu()
    {
        // A missing file means enabled. Otherwise the trimmed text turns the menu off only for 0,
        // false or off, ignoring case. Any other text, including empty, turns it on, so " Off "
        // gives false and "yes" gives true.
        string fallback = Path.Combine(_legacyDirectory, LegacyFileName);
        if (!File.Exists(fallback))
            return true;
        string value = File.ReadAllText(fallback).Trim();
        _reportWarning?.Invoke("正式经典菜单偏好缺失，沿用早期试验文件；在软件设置中修改后使用正式字段。");
        return !value.Equals("0", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("false", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("off", StringComparison.OrdinalIgnoreCase);
    }
}
