/*
 * Stores two startup switches, ribbon and classic menu, as DWORD values under one
 * HKEY_CURRENT_USER key, and reads them back into an immutable CadMenuStartupSnapshot. Read
 * absorbs IO, access and security errors. If the key cannot be opened, it gives ribbon on and
 * classic menu off. Each field is read through ReadField, which replaces such an error with that
 * field's default. A missing classic-menu value falls back to an older text file in the legacy
 * directory before defaulting to off. Write creates the key if needed and stores 1 or 0.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace SoldaTor.ProductSettings
{
    internal enum CadMenuStartupOption
    {
        Ribbon,
        ClassicMenu,
    }

    /// <summary>
    /// ReadError is null when every read succeeded; the two booleans always hold a usable value.
    /// </summary>
    internal sealed class CadMenuStartupSnapshot
    {
        internal CadMenuStartupSnapshot(
            bool loadRibbon,
            bool loadClassicMenu,
            string readError = null)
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
        internal const string RegistryPath =
            @"Software\FsLightning\LightningCAD\CadMenuStartup";

        internal const string RibbonValueName = "LoadRibbonOnStartup";
        internal const string ClassicMenuValueName = "LoadClassicMenuOnStartup";
        internal const string LegacyFileName = "classic-menu-startup.txt";

        private readonly string _registryPath;
        private readonly string _legacyDirectory;
        private readonly Action<string> _reportWarning;

        /// <summary>
        /// Uses the fixed registry path and %AppData%\SoldaTor for the legacy file. The other
        /// constructor takes any locations.
        /// </summary>
        internal CadMenuStartupPreferences(Action<string> reportWarning = null)
            : this(
                RegistryPath,
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SoldaTor"),
                reportWarning)
        {
        }

        internal CadMenuStartupPreferences(
            string registryPath,
            string legacyDirectory,
            Action<string> reportWarning = null)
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
                // OpenSubKey returns null for an absent key; ReadValue then sees the null key and
                // reports every value as missing.
                key = Registry.CurrentUser.OpenSubKey(_registryPath, writable: false);
            }
            catch (Exception exception)
                when (exception is System.IO.IOException
                    || exception is UnauthorizedAccessException
                    || exception is System.Security.SecurityException)
            {
                _reportWarning?.Invoke(
                    "读取 CAD 启动菜单偏好失败，按默认处理 (Ribbon: 开启, 经典菜单: 关闭): "
                    + exception.Message);
                return new CadMenuStartupSnapshot(
                    loadRibbon: true,
                    loadClassicMenu: false,
                    readError: exception.Message);
            }

            // using accepts a null key, so an absent key needs no separate branch.
            using (key)
            {
                // ReadField overwrites this for each failing field, so it ends up holding the
                // message of the last failure.
                string firstReadError = null;
                // Ribbon takes the registry value when it is valid, and true otherwise.
                bool loadRibbon = ReadField(
                    () => ReadValue(key, RibbonValueName, defaultValue: true) ?? true,
                    RibbonValueName,
                    defaultValue: true,
                    ref firstReadError);
                // The classic menu tries the registry, then the legacy file, then false; an
                // invalid registry value returns its default and skips the file.
                bool loadClassicMenu = ReadField(
                    () => ReadValue(key, ClassicMenuValueName, defaultValue: false)
                        ?? ReadLegacyClassicMenu() ?? false,
                    ClassicMenuValueName,
                    defaultValue: false,
                    ref firstReadError);
                return new CadMenuStartupSnapshot(
                    loadRibbon,
                    loadClassicMenu,
                    firstReadError);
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
                    // Any value outside the two enum members is rejected before the registry is
                    // touched.
                    throw new ArgumentOutOfRangeException(nameof(option));
            }

            // CreateSubKey opens the key or creates it with any missing parents; a null result
            // becomes an IOException.
            using (RegistryKey key =
                   Registry.CurrentUser.CreateSubKey(_registryPath, writable: true)
                ?? throw new System.IO.IOException("无法打开 CAD 启动菜单偏好的保存位置。"))
            {
                key.SetValue(valueName, enabled ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        private bool? ReadValue(RegistryKey key, string name, bool defaultValue)
        {
            object value = key?.GetValue(
                name,
                defaultValue: null,
                options: RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value == null)
            {
                return null;
            }
            // Only DWORD 0 or 1 is accepted. For example, DWORD 2 or the string "1" raises a
            // warning and returns defaultValue, leaving the stored value unchanged.
            if (key.GetValueKind(name) == RegistryValueKind.DWord
                && value is int numericValue
                && (numericValue == 0 || numericValue == 1))
            {
                return numericValue == 1;
            }
            _reportWarning?.Invoke(
                "CAD 启动菜单偏好 " + name + " 值非法，按默认"
                + (defaultValue ? "开启" : "关闭")
                + "处理，未写回覆盖原值。");
            return defaultValue;
        }

        /// <summary>
        /// Only the three listed error types are absorbed; any other exception propagates out of
        /// Read.
        /// </summary>
        private bool ReadField(
            Func<bool> read,
            string name,
            bool defaultValue,
            ref string readError)
        {
            try
            {
                return read();
            }
            catch (Exception exception)
                when (exception is System.IO.IOException
                    || exception is UnauthorizedAccessException
                    || exception is System.Security.SecurityException)
            {
                readError = exception.Message;
                _reportWarning?.Invoke(
                    "读取 CAD 启动菜单偏好 " + name + " 失败，此项按默认"
                    + (defaultValue ? "开启" : "关闭")
                    + "处理: " + exception.Message);
                return defaultValue;
            }
        }

        private bool? ReadLegacyClassicMenu()
        {
            string path = Path.Combine(
                _legacyDirectory,
                CadMenuStartupPreferences.LegacyFileName);
            if (!File.Exists(path))
            {
                return null;
            }
            // A file read error reaches ReadField, which treats it as a failure of the
            // classic-menu field.
            string value = File.ReadAllText(path).Trim();
            _reportWarning?.Invoke(
                "正式经典菜单偏好缺失，沿用早期试验文件；在软件设置中修改后使用正式字段。");
            // Trimmed text of 0, false or off, in any case, means off; anything else, even an
            // empty file, means on. For example, "OFF\n" gives false and "yes" gives true.
            return !value.Equals("0", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("false", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("off", StringComparison.OrdinalIgnoreCase);
        }
    }
}
