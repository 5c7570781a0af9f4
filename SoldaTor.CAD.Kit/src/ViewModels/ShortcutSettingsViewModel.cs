/*
 * Backs the alias and shortcut settings window. It reads a command table from the CSV path in the
 * app config and builds one row view model per distinct command, filling in the alias and shortcut
 * currently held by the shared ShortcutSettings. It shows a filtered copy of those rows, which the
 * search text and group selection rebuild. Recording, clearing, import and export change only the
 * row view models. Save rewrites every entry in ShortcutSettings from the rows, while the enabled
 * toggle is passed straight through as soon as it changes.
 */
using Alrato.Core.FsSettings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Windows;
using System.Windows.Input;
using SoldaTor.CAD.Common;
using SoldaTor.CAD.Kit.Utils;


namespace SoldaTor.CAD.Kit.ViewModels;

/// <summary>
/// 简化命令设置 ViewModel
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed partial class ShortcutSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Shared settings store, read once per row while loading and written by Save and by the
    /// enabled toggle.
    /// </summary>
    private readonly ShortcutSettings _shortcutSettings;
    /// <summary>
    /// CSV command table from the app config; LoadCommands reads it only in the constructor.
    /// </summary>
    private readonly string _configPath;

    public ShortcutSettingsViewModel(ShortcutSettings shortcutSettings, IKitAppConfig config)
    {
        _shortcutSettings = shortcutSettings;
        _configPath = config.CmdsMenuCsvPath;
        // Assigns the backing field rather than the property, so OnIsShortcutsEnabledChanged does
        // not fire and nothing is written back while the settings are still being read.
        _isShortcutsEnabled = _shortcutSettings.IsShortcutsEnabled;

        // Rows and groups must exist before ApplyFilter, since the filtered list is built from
        // ShortcutItems.
        LoadCommands();
        ApplyFilter();
    }

    /// <summary>
    /// Rebuilds FilteredItems as a new collection from ShortcutItems. The result is a snapshot, so
    /// rows added to or removed from ShortcutItems later stay hidden until this runs again. The
    /// group filter is skipped for the "全部" entry. The search is a case-insensitive substring match
    /// on any of four fields; for example, a search text of " ctrl " is trimmed to "ctrl" and
    /// matches a row whose shortcut is "Ctrl+L".
    /// </summary>
    private void ApplyFilter()
    {
        var filtered = ShortcutItems.AsEnumerable();

        // 按分组过滤
        if (!string.IsNullOrEmpty(SelectedGroup) && SelectedGroup != "全部")
        {
            filtered = filtered.Where(x => x.GroupName == SelectedGroup);
        }

        // 按搜索词过滤（支持显示名称、命令名、简化命令、快捷键）
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var searchTerm = SearchText.Trim();
            filtered = filtered.Where(x =>
                (!string.IsNullOrEmpty(x.DisplayName) && x.DisplayName.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(x.CommandName) && x.CommandName.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(x.Alias) && x.Alias.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(x.Shortcut) && x.Shortcut.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
            );
        }

        FilteredItems = new ObservableCollection<ShortcutItemViewModel>(filtered);
    }

    private void LoadCommands()
    {
        // Clearing first makes a reload start from an empty list. GroupList always begins with the
        // "全部" entry, which ApplyFilter treats as no group filter.
        ShortcutItems.Clear();
        GroupList.Clear();
        GroupList.Add("全部");

        // With no file, the window shows no commands and only the "全部" group.
        if (!File.Exists(_configPath))
        {
            Log.Warning("命令配置文件不存在: {Path}", _configPath);
            return;
        }

        // Any failure partway through is only logged, so rows read before the error stay in the
        // list.
        try
        {
            // Both sets use case-sensitive ordinal comparison, so names differing only in case
            // count as different commands.
            var loadedCommands = new HashSet<string>();
            var addedGroups = new HashSet<string>();
            using var reader = new StreamReader(_configPath, Encoding.UTF8);
            _ = reader.ReadLine(); // 跳过标题行

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // The line is split on every comma with no quote handling. Zero-based fields 2, 3
                // and 4 hold group, command name and display text, so rows with fewer than five
                // fields are dropped.
                var parts = line.Split(',');
                if (parts.Length < 5) continue;

                var group = parts[2].Trim();          // 所属菜单
                var commandName = parts[3].Trim();    // 命令名
                var displayName = parts[4].Trim();    // 菜单显示

                // 跳过分隔符
                if (string.IsNullOrEmpty(commandName) ||
                    commandName.Equals("SEPARATOR", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Names are normalised to carry the "SoldaTor" prefix, so "Line" and "SoldaTorLine" in the
                // table become the same command "SoldaTorLine". Settings, import and export all key on
                // this prefixed name.
                if (!commandName.StartsWith("SoldaTor", StringComparison.OrdinalIgnoreCase))
                {
                    commandName = $"SoldaTor{commandName}";
                }

                // 确保每个命令只加载一次
                if (loadedCommands.Contains(commandName)) continue;
                loadedCommands.Add(commandName);

                // 添加分组
                if (!string.IsNullOrEmpty(group) && addedGroups.Add(group))
                {
                    GroupList.Add(group);
                }

                var shortcut = _shortcutSettings.GetShortcut(commandName);
                var alias = _shortcutSettings.GetAlias(commandName);

                ShortcutItems.Add(new ShortcutItemViewModel
                {
                    CommandName = commandName,
                    DisplayName = displayName,
                    GroupName = group,
                    Alias = alias,
                    Shortcut = shortcut
                });
            }

            Log.Information("加载了 {Count} 个命令", ShortcutItems.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "加载命令配置失败");
        }
    }

    [RelayCommand]
    private void StartRecording()
    {
        if (SelectedItem is null)
        {
            TaskDialogUtils.ShowWarning("提示", "请先选择要设置快捷键的命令");
            return;
        }
        IsRecording = true;
        RecordingShortcut = "请按下快捷键...";
    }

    [RelayCommand]
    private void StopRecording()
    {
        IsRecording = false;
        RecordingShortcut = string.Empty;
    }

    /// <summary>
    /// Turns the next non-modifier key press into shortcut text such as "Ctrl+Shift" plus the key
    /// name from KeyHelper. Modifiers always come in the order Ctrl, Alt, Shift, so equal key
    /// combinations give equal strings for the conflict check and in storage.
    /// </summary>
    public void HandleKeyDown(KeyEventArgs e)
    {
        if (!IsRecording || SelectedItem is null) return;

        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // 忽略单独按下的修饰键
        if (key == Key.LeftCtrl || key == Key.RightCtrl ||
            key == Key.LeftAlt || key == Key.RightAlt ||
            key == Key.LeftShift || key == Key.RightShift ||
            key == Key.LWin || key == Key.RWin)
        {
            // A lone modifier only updates the preview, for example "Ctrl+Alt+...", and recording
            // stays on until a real key arrives. The Windows key ends up in neither the preview
            // nor the final text.
            var tempParts = new List<string>();
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                tempParts.Add("Ctrl");
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                tempParts.Add("Alt");
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                tempParts.Add("Shift");
            RecordingShortcut = tempParts.Count > 0 ? string.Join("+", tempParts) + "+..." : "请按下快捷键...";
            return;
        }

        var parts = new List<string>();
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            parts.Add("Ctrl");
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            parts.Add("Alt");
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            parts.Add("Shift");

        parts.Add(KeyHelper.GetKeyDisplayName(key));

        var shortcut = string.Join("+", parts);

        // Shortcuts are compared case-insensitively against every other row, so each shortcut is
        // held by at most one command after recording.
        var conflictItem = ShortcutItems.FirstOrDefault(x =>
            x != SelectedItem && !string.IsNullOrEmpty(x.Shortcut) &&
            x.Shortcut.Equals(shortcut, StringComparison.OrdinalIgnoreCase));

        if (conflictItem is not null)
        {
            // Declining the overwrite ends recording and leaves both rows unchanged.
            if (!TaskDialogUtils.Prompt(
                    "快捷键冲突",
                    $"快捷键 {shortcut} 已被 \"{conflictItem.DisplayName}\" 使用。\n\n是否覆盖？"))
            {
                IsRecording = false;
                RecordingShortcut = string.Empty;
                e.Handled = true;
                return;
            }

            // Accepting moves the shortcut: the other row loses it before the selected row takes
            // it.
            conflictItem.Shortcut = string.Empty;
        }

        SelectedItem.Shortcut = shortcut;
        IsRecording = false;
        RecordingShortcut = string.Empty;
        e.Handled = true;
    }

    [RelayCommand]
    private void ClearShortcut()
    {
        if (SelectedItem is null)
        {
            TaskDialogUtils.ShowWarning("提示", "请先选择要清除快捷键的命令");
            return;
        }
        SelectedItem.Shortcut = string.Empty;
    }

    [RelayCommand]
    private void ClearAll()
    {
        if (!TaskDialogUtils.Prompt("确认", "确定要清除所有简化命令和快捷键吗？"))
            return;

        foreach (var item in ShortcutItems)
        {
            item.Alias = string.Empty;
            item.Shortcut = string.Empty;
        }
    }

    [RelayCommand]
    private void Export(Window? window)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "JSON 文件 (*.json)|*.json|所有文件 (*.*)|*.*",
            DefaultExt = "json",
            FileName = "LtShortcuts.json",
            Title = "导出配置"
        };

        if (dialog.ShowDialog(window) != true) return;

        try
        {
            // Only commands with an alias or shortcut are written, each as an object holding just
            // the non-empty fields, e.g. {"SoldaTorLine": {"alias": "L"}}.
            var data = new Dictionary<string, Dictionary<string, string>>();
            foreach (var item in ShortcutItems)
            {
                if (!string.IsNullOrEmpty(item.Alias) || !string.IsNullOrEmpty(item.Shortcut))
                {
                    data[item.CommandName] = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(item.Alias))
                        data[item.CommandName]["alias"] = item.Alias;
                    if (!string.IsNullOrEmpty(item.Shortcut))
                        data[item.CommandName]["shortcut"] = item.Shortcut;
                }
            }

            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
            };
            var json = JsonSerializer.Serialize(data, options);
            // The file is written in UTF-8, which Import also uses when reading.
            File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
            TaskDialogUtils.ShowMessage("导出成功", $"配置已导出到：\n{dialog.FileName}", window);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "导出配置失败");
            TaskDialogUtils.ShowError("导出失败", ex, window);
        }
    }

    [RelayCommand]
    private void Import(Window? window)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "JSON 文件 (*.json)|*.json|所有文件 (*.*)|*.*",
            DefaultExt = "json",
            Title = "导入配置"
        };

        if (dialog.ShowDialog(window) != true) return;

        try
        {
            var json = File.ReadAllText(dialog.FileName, Encoding.UTF8);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                TaskDialogUtils.ShowWarning("导入失败", "无效的 JSON 格式", window);
                return;
            }

            var importCount = 0;
            // Keys are matched exactly, case included, against the prefixed command names; names
            // that are not loaded are skipped silently.
            var existingItems = ShortcutItems.ToDictionary(i => i.CommandName);

            foreach (var prop in root.EnumerateObject())
            {
                if (existingItems.TryGetValue(prop.Name, out var item))
                {
                    var value = prop.Value;
                    if (value.ValueKind == JsonValueKind.Object)
                    {
                        if (value.TryGetProperty("alias", out var aliasEl) && aliasEl.ValueKind == JsonValueKind.String)
                        {
                            item.Alias = aliasEl.GetString() ?? string.Empty;
                        }

                        if (value.TryGetProperty("shortcut", out var shortcutEl) && shortcutEl.ValueKind == JsonValueKind.String)
                        {
                            item.Shortcut = shortcutEl.GetString() ?? string.Empty;
                        }

                        // An object entry counts as imported even when it holds neither field.
                        importCount++;
                    }
                    else if (value.ValueKind == JsonValueKind.String)
                    {
                        item.Shortcut = value.GetString() ?? string.Empty;
                        importCount++;
                    }
                }
            }

            if (importCount > 0)
            {
                // Recreates the filtered collection after the import.
                ApplyFilter();
                TaskDialogUtils.ShowMessage("导入成功", $"成功导入 {importCount} 个配置", window);
            }
            else
            {
                TaskDialogUtils.ShowWarning("导入失败", "文件中没有匹配的命令配置", window);
            }
        }
        catch (JsonException ex)
        {
            Log.Error(ex, "导入配置失败：JSON 解析错误");
            TaskDialogUtils.ShowWarning("导入失败", "文件格式不正确，请确保是有效的 JSON 文件", window);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "导入配置失败");
            TaskDialogUtils.ShowError("导入失败", ex, window);
        }
    }

    [RelayCommand]
    private void Save(Window? window)
    {
        try
        {
            // 检查是否有重复的简化命令
            var duplicateGroups = ShortcutItems
                .Where(i => !string.IsNullOrWhiteSpace(i.Alias))
                .GroupBy(i => i.Alias, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .ToList();

            if (duplicateGroups.Any())
            {
                var duplicateInfo = duplicateGroups.Select(g =>
                    $"简化命令 '{g.Key}' 被以下命令使用: {string.Join(", ", g.Select(i => i.DisplayName))}");

                var message = "保存失败，存在重复的简化命令：\n\n" + string.Join("\n", duplicateInfo);
                TaskDialogUtils.ShowWarning("保存失败", message, window);
                return;
            }

            // 清空所有设置
            _shortcutSettings.ClearAll();

            // 保存简化命令和快捷键
            foreach (var item in ShortcutItems)
            {
                if (!string.IsNullOrEmpty(item.Alias))
                {
                    _shortcutSettings.SetAlias(item.CommandName, item.Alias);
                }

                if (!string.IsNullOrEmpty(item.Shortcut))
                {
                    _shortcutSettings.SetShortcut(item.CommandName, item.Shortcut);
                }
            }

            // The window closes only after Save succeeds; on failure it stays open with the edits
            // intact.
            _shortcutSettings.Save();
            TaskDialogUtils.ShowMessage("保存成功", "设置已保存", window);
            window?.Close();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "保存设置失败");
            TaskDialogUtils.ShowError("保存失败", ex, window);
        }
    }

    [RelayCommand]
    private void Cancel(Window? window)
    {
        window?.Close();
    }

    /// <summary>
    /// 所有命令列表
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ShortcutItemViewModel> _shortcutItems = new();

    /// <summary>
    /// 过滤后的命令列表（显示在 DataGrid 上）
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ShortcutItemViewModel> _filteredItems = new();

    /// <summary>
    /// 搜索文本
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// 搜索文本改变时重新过滤
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    [ObservableProperty]
    private string _recordingShortcut = string.Empty;

    [ObservableProperty]
    private ShortcutItemViewModel? _selectedItem;

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    private bool _isShortcutsEnabled;

    [ObservableProperty]
    private ObservableCollection<string> _groupList = new();

    [ObservableProperty]
    private string _selectedGroup = "全部";

    /// <summary>
    /// 分组改变时重新过滤
    /// </summary>
    partial void OnSelectedGroupChanged(string value)
    {
        ApplyFilter();
    }

    /// <summary>
    /// 快捷键启用状态改变时自动保存
    /// </summary>
    partial void OnIsShortcutsEnabledChanged(bool value)
    {
        // Applied right away on every change, apart from the Save button.
        _shortcutSettings.SetShortcutsEnabled(value);
    }
}
