using System.IO;
using System.Text;
using System.Text.Json;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Configuration;

/// <summary>
/// Builds the wizard catalog from the command menu CSV and the layout JSON named in the options.
/// The CSV has a header row and the columns first control, second control, group (所属菜单),
/// command name, display name, note and debug flag; a command name SEPARATOR marks a separator.
/// The layout names the categories by their two controls and the groups by their CSV group name.
/// Without a readable layout the categories and groups follow the CSV and enhanced navigation is
/// off. Problems are collected in Errors rather than thrown.
/// </summary>
public static class OperateWizardCatalogLoader
{
    private const string SeparatorName = "SEPARATOR";

    private sealed class MenuRow
    {
        public string FirstControl = string.Empty;
        public string SecondControl = string.Empty;
        public string Group = string.Empty;
        public string Command = string.Empty;
        public string DisplayName = string.Empty;
        public string Note = string.Empty;
    }

    public static OperateWizardCatalog Load(OperateWizardOptions options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));
        var errors = new List<string>();
        var rows = ReadRows(options, errors);
        var layout = ReadLayout(options.LayoutJsonPath, errors);
        var categories = layout is null ? BuildFromRows(rows, options) : BuildFromLayout(layout, rows, options, errors);
        if (layout?.KeyboardNavigation?.ValidationWarning is { } warning) errors.Add(warning);
        return new OperateWizardCatalog(
            categories,
            layout?.Defaults ?? new OperateWizardLayoutDefaults(),
            layout is not null,
            errors,
            layout?.GroupToolbars,
            layout?.KeyboardNavigation);
    }

    private static List<MenuRow> ReadRows(OperateWizardOptions options, List<string> errors)
    {
        var rows = new List<MenuRow>();
        if (string.IsNullOrWhiteSpace(options.CmdsMenuCsvPath) || !File.Exists(options.CmdsMenuCsvPath))
        {
            errors.Add("命令菜单文件不存在：" + options.CmdsMenuCsvPath);
            return rows;
        }

        foreach (var line in File.ReadAllLines(options.CmdsMenuCsvPath, Encoding.UTF8).Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var parts = line.Split(',').Select(part => part.Trim()).ToArray();
            if (parts.Length < 5 || parts[3].Length == 0) continue;
            var isDebug = parts.Length > 6 && (parts[6] == "1" || parts[6].Equals("true", StringComparison.OrdinalIgnoreCase));
            if (isDebug && !options.IncludeDebugCommands) continue;
            rows.Add(new MenuRow
            {
                FirstControl = parts[0],
                SecondControl = parts[1],
                Group = parts[2],
                Command = parts[3],
                DisplayName = parts[4],
                Note = parts.Length > 5 ? parts[5] : string.Empty
            });
        }

        return rows;
    }

    private static OperateWizardLayout? ReadLayout(string path, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            errors.Add("布局配置文件不存在，按命令菜单显示：" + path);
            return null;
        }

        try
        {
            var layout = JsonSerializer.Deserialize<OperateWizardLayout>(File.ReadAllText(path, Encoding.UTF8));
            if (layout is null || layout.SchemaVersion != OperateWizardLayout.CurrentSchemaVersion)
            {
                errors.Add("布局配置版本不受支持，按命令菜单显示。");
                return null;
            }
            layout.Defaults ??= new OperateWizardLayoutDefaults();
            layout.GroupToolbars ??= new OperateWizardGroupToolbarOptions();
            layout.KeyboardNavigation ??= new OperateWizardKeyboardNavigationOptions();
            return layout;
        }
        catch (JsonException ex)
        {
            errors.Add("布局配置无法读取，按命令菜单显示：" + ex.Message);
            return null;
        }
    }

    private static List<CategoryModel> BuildFromLayout(
        OperateWizardLayout layout, List<MenuRow> rows, OperateWizardOptions options, List<string> errors)
    {
        var categories = new List<CategoryModel>();
        foreach (var categoryLayout in layout.Categories ?? new List<OperateWizardCategoryLayout>())
        {
            var category = new CategoryModel
            {
                CategoryId = categoryLayout.Id,
                FirstControl = categoryLayout.FirstControl,
                SecondControl = categoryLayout.SecondControl
            };
            var groupOrder = 0;
            foreach (var groupLayout in categoryLayout.Groups ?? new List<OperateWizardGroupLayout>())
            {
                var groupRows = rows.Where(row => row.FirstControl == category.FirstControl
                    && row.SecondControl == category.SecondControl && row.Group == groupLayout.CsvName).ToList();
                if (groupRows.Count == 0)
                {
                    if (!groupLayout.OptionalWhenHidden)
                        errors.Add($"分组“{groupLayout.CsvName}”在命令菜单中没有命令。");
                    continue;
                }
                category.Groups.Add(CreateGroup(groupLayout.CsvName, groupLayout.Id, groupOrder++, groupRows, options));
            }

            category.InvalidateCommandIndex();
            foreach (var commandId in categoryLayout.MainTasks ?? new List<string>())
            {
                if (category.CommandsById.TryGetValue(commandId, out var button)) category.MainTasks.Add(button);
                else errors.Add($"主操作命令“{commandId}”不在分类“{category.SecondControl}”中。");
            }
            categories.Add(category);
        }

        return categories;
    }

    private static List<CategoryModel> BuildFromRows(List<MenuRow> rows, OperateWizardOptions options)
    {
        var categories = new List<CategoryModel>();
        foreach (var categoryRows in rows.GroupBy(row => (row.FirstControl, row.SecondControl)))
        {
            var category = new CategoryModel
            {
                CategoryId = categoryRows.Key.FirstControl + "/" + categoryRows.Key.SecondControl,
                FirstControl = categoryRows.Key.FirstControl,
                SecondControl = categoryRows.Key.SecondControl
            };
            var groupOrder = 0;
            foreach (var groupRows in categoryRows.GroupBy(row => row.Group))
                category.Groups.Add(CreateGroup(groupRows.Key, groupRows.Key, groupOrder++, groupRows.ToList(), options));
            category.InvalidateCommandIndex();
            categories.Add(category);
        }

        return categories;
    }

    private static GroupModel CreateGroup(string header, string groupId, int order, List<MenuRow> rows, OperateWizardOptions options)
    {
        var group = new GroupModel(header, order) { GroupId = groupId };
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            if (row.Command.Equals(SeparatorName, StringComparison.OrdinalIgnoreCase))
            {
                group.Buttons.Add(ButtonModel.CreateSeparator(index));
                continue;
            }

            var button = new ButtonModel(row.Command, options.CommandPrefix, row.DisplayName, row.Note, index);
            var icon = string.IsNullOrWhiteSpace(options.IconsPath) ? null : Path.Combine(options.IconsPath, row.Command + ".png");
            if (icon is not null && File.Exists(icon)) button.ImageSource = icon;
            group.Buttons.Add(button);
        }

        return group;
    }
}
