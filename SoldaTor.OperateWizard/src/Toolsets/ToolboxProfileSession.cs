/*
 * Loads the user's toolbox profile state from the user settings scope and writes validated
 * replacements back through TrySave. The constructor uses the stored section when one exists; that
 * section must carry the current version and pass validation. With no stored section, it builds
 * state from the older preview preferences section. Any load failure falls back to default state,
 * locks the session against saving so the stored data stays untouched, and puts a user-facing
 * notice in Message.
 */
using System;
using System.Text.Json;
using Alrato.Core.FsSettings;
using Serilog;

namespace SoldaTor.OperateWizard.Toolsets;

internal sealed class ToolboxProfileSession
{
    public const string Section = "cadToolsets.profiles";
    private readonly IScopedSettingsStore _store;
    /// <summary>
    /// Set only when loading fails, and only inside the constructor; from then on every TrySave
    /// returns false without touching the store.
    /// </summary>
    private readonly bool _readOnly;
    internal ToolboxUserState State { get; private set; }
    internal string Message { get; private set; } = "";
    internal ToolboxProfileSession(IScopedSettingsStore store)
    {
        _store = store;
        try
        {
            var stored = store.LoadSection<ToolboxUserState>(SettingsScope.User, Section);
            if (stored is not null)
            {
                if (stored.Version != ToolboxUserState.CurrentVersion)
                    throw new InvalidOperationException("设置来自不支持的版本。");
                // Works on a copy, so Validate's in-place repairs (missing lists, selected page,
                // active profile) apply to State rather than to the loaded object.
                State = stored.Copy();
                State.Validate();
            }
            else
            {
                State = ToolboxUserState.Create(store.LoadSection<CadToolsetsPreferences>(
                    SettingsScope.User, "cadToolsets.preview"));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取个人工具箱方案失败，保留原设置");
            State = ToolboxUserState.Create(null);
            _readOnly = true;
            Message = "工具箱设置读取失败，本次使用默认方案。原数据已保留；请修复设置后重启程序。";
        }
    }
    internal bool TrySave(ToolboxUserState next)
    {
        if (_readOnly)
            return false;
        try
        {
            next.Validate();
            // The store receives a copy. State is replaced only after the save succeeds, so a
            // throwing Validate or SaveSection leaves the last good state in place.
            _store.SaveSection(SettingsScope.User, Section, next.Copy());
            State = next;
            Message = "";
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "保存个人工具箱方案失败，保留上次成功状态");
            // Validation failures are InvalidOperationException, so their message is appended for
            // the user. Any other exception gets a hint to check that user settings are writable.
            Message = $"设置保存失败，已保留原方案与布局。{(ex is InvalidOperationException ? $" {ex.Message}" : " 请检查用户设置是否可写。")}";
            return false;
        }
    }
}
