/*
 * Gathers font folders, default and user preset paths and a window title, turning every path into
 * an absolute one. The constructor rejects a missing user preset or one that is the same file as
 * the default preset. CreateDefault takes its locations from beside the assembly and from the
 * roaming application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed class FontManagerOptions
{
	public IReadOnlyList<string> FontDirectories { get; }

	public string DefaultPresetFile { get; }

	public string UserPresetFile { get; }

	public string Title { get; }

	public FontManagerOptions(IEnumerable<string> fontDirectories, string defaultPresetFile, string userPresetFile, string title = "字体检查与替换")
	{
		if (string.IsNullOrWhiteSpace(userPresetFile))
		{
			throw new ArgumentException("请指定用户预设文件。", "userPresetFile");
		}
		// Blank entries are dropped, and the rest are resolved against the current directory.
		List<string> list = new List<string>();
		if (fontDirectories != null)
		{
			foreach (string fontDirectory in fontDirectories)
			{
				if (!string.IsNullOrWhiteSpace(fontDirectory))
				{
					list.Add(Path.GetFullPath(fontDirectory));
				}
			}
		}
		FontDirectories = list.AsReadOnly();
		// A blank default preset becomes null, which never equals the user path in the check
		// below.
		DefaultPresetFile = (string.IsNullOrWhiteSpace(defaultPresetFile) ? null : Path.GetFullPath(defaultPresetFile));
		UserPresetFile = Path.GetFullPath(userPresetFile);
		// Case is ignored, so C:\a.json and c:\A.json count as one file.
		if (string.Equals(DefaultPresetFile, UserPresetFile, StringComparison.OrdinalIgnoreCase))
		{
			throw new ArgumentException("默认配置和用户配置不能使用同一文件。");
		}
		// A blank title falls back to the same text as the parameter's default.
		Title = ((!string.IsNullOrWhiteSpace(title)) ? title : "字体检查与替换");
	}

	public static FontManagerOptions CreateDefault()
	{
		string directoryName = Path.GetDirectoryName(typeof(FontManagerOptions).Assembly.Location);
		string configFile = Path.Combine(directoryName, "Configs", "FontReplaceConfig.json");
		string fontsFolder = Path.Combine(directoryName, "Support", "Fonts");
		// The fonts folder and default preset are passed only if they exist, while the user preset
		// path is passed even when no file is there yet.
		return new FontManagerOptions(Directory.Exists(fontsFolder) ? new string[1] { fontsFolder } : Array.Empty<string>(), File.Exists(configFile) ? configFile : null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Alrato.CAD.Kit", "Fonts", "FontReplaceConfig.json"), "字体检查与替换");
	}
}
