/*
 * Holds command shortcut and alias maps plus an enable flag, persisted by the Jot tracker under
 * one fixed id. The constructor configures and tracks the instance, so stored values are applied
 * on creation. The shortcut and alias setters only change the in-memory dictionaries; Save must be
 * called to persist them and raise ShortcutsChanged. SetShortcutsEnabled persists and notifies by
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Alrato.Core.FsSettings;

/// <summary>
/// 快捷键设置
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public class ShortcutSettings
{
    /// <summary>
    /// 快捷键配置发生变化时触发
    /// </summary>
    public event EventHandler ShortcutsChanged;
    /// <summary>
    /// 快捷键启用状态发生变化时触发
    /// </summary>
    public event EventHandler EnabledChanged;
    
    /// <summary>
    /// 默认构造函数
    /// </summary>
    public ShortcutSettings()
    {
        // The constant id makes every instance share one stored record. Only the three listed
        // properties are persisted.
        PersistenceManager.Tracker.Configure<ShortcutSettings>()
            .Id(_ => "ShortcutSettings", default)
            .Properties(w => new { w.IsShortcutsEnabled, w.Shortcuts, w.Aliases });
        // Track applies any stored values, replacing the empty initializer dictionaries. It must
        // follow Configure so the id and property list are in force.
        PersistenceManager.Tracker.Track(this);
    }

    /// <summary>
    /// 快捷键启用状态
    /// </summary>
    public bool IsShortcutsEnabled { get; set; }

    /// <summary>
    /// 命令快捷键映射表
    /// </summary>
    public Dictionary<string, string> Shortcuts { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// 命令别名映射表
    /// </summary>
    public Dictionary<string, string> Aliases { get; set; } = new Dictionary<string, string>();


    /// <summary>
    /// 获取命令的快捷键
    /// </summary>
    /// <param name="commandName">命令名</param>
    /// <returns>快捷键字符串</returns>
    public string GetShortcut(string commandName)
    {
        // Null, empty or unknown names all give an empty string, so an empty result means no
        // shortcut.
        if (string.IsNullOrEmpty(commandName)) return string.Empty;
        return Shortcuts.TryGetValue(commandName, out var shortcut) ? shortcut : string.Empty;
    }

    /// <summary>
    /// 设置命令的快捷键
    /// </summary>
    /// <param name="commandName">命令名</param>
    /// <param name="shortcut">快捷键字符串</param>
    public void SetShortcut(string commandName, string shortcut)
    {
        if (string.IsNullOrEmpty(commandName)) return;
        
        // An empty shortcut means removal, so these setters never store empty values.
        if (string.IsNullOrEmpty(shortcut))
        {
            Shortcuts.Remove(commandName);
        }
        else
        {
            Shortcuts[commandName] = shortcut;
        }
    }

    /// <summary>
    /// 移除命令的快捷键
    /// </summary>
    /// <param name="commandName">命令名</param>
    public void RemoveShortcut(string commandName)
    {
        if (string.IsNullOrEmpty(commandName)) return;
        Shortcuts.Remove(commandName);
    }

    /// <summary>
    /// 清空所有快捷键
    /// </summary>
    public void ClearAll()
    {
        // The enable flag is left unchanged, and nothing is persisted until Save.
        Shortcuts.Clear();
        Aliases.Clear();
    }

    /// <summary>
    /// 获取命令的别名
    /// </summary>
    /// <param name="commandName">命令名</param>
    /// <returns>别名字符串，如果不存在则返回空字符串</returns>
    public string GetAlias(string commandName)
    {
        if (string.IsNullOrEmpty(commandName)) return string.Empty;
        return Aliases.TryGetValue(commandName, out var alias) ? alias : string.Empty;
    }

    /// <summary>
    /// 设置命令的别名
    /// </summary>
    /// <param name="commandName">命令名</param>
    /// <param name="alias">别名字符串</param>
    public void SetAlias(string commandName, string alias)
    {
        if (string.IsNullOrEmpty(commandName)) return;

        if (string.IsNullOrEmpty(alias))
        {
            Aliases.Remove(commandName);
        }
        else
        {
            Aliases[commandName] = alias;
        }
    }

    /// <summary>
    /// 保存配置
    /// </summary>
    public void Save()
    {
        // Persist runs before the event, so handlers see data that is already written.
        PersistenceManager.Tracker.Persist(this);
        ShortcutsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 设置快捷键启用状态
    /// </summary>
    /// <param name="enabled">是否启用</param>
    public void SetShortcutsEnabled(bool enabled)
    {
        // Skips persisting and the event when the flag is unchanged. Assigning IsShortcutsEnabled
        // directly bypasses both.
        if (IsShortcutsEnabled != enabled)
        {
            IsShortcutsEnabled = enabled;
            PersistenceManager.Tracker.Persist(this);
            EnabledChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
