/*
 * Keeps the toolbox font size for each user in a small JSON file under local application data.
 * Reads give null whenever the file is missing, locked or malformed, and callers then use their
 * own value. A save writes a uniquely named temporary file beside the target and swaps it in, and
 * the temporary file is deleted if any step fails. A store made without a path reads nothing and
 * saves nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace Alrato.CAD.Kit.Navigation.Toolbox.Configuration
{
    /// <summary>
    /// 按 CAD 登录用户保存工具箱显示偏好。
    /// 写入使用副本替换：读取端要么看到完整旧文件，要么看到完整新文件。
    /// </summary>
    internal sealed class ToolboxDisplaySettingsStore
    {
        /// <summary>
        /// Null when the settings folder could not be located; every operation then returns early.
        /// </summary>
        private readonly string? _path;

        /// <summary>
        /// The path is made absolute once, so the directory and the temporary sibling file resolve
        /// to the same place later.
        /// </summary>
        internal ToolboxDisplaySettingsStore(string path) => _path = Path.GetFullPath(path);
        private ToolboxDisplaySettingsStore() { }

        internal static ToolboxDisplaySettingsStore CreateDefault()
        {
            // DoNotVerify returns the path even if the folder does not exist yet; the folder is
            // only created on save.
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(root))
            {
                Debug.WriteLine("[FsCadTools] 无法定位本地用户设置目录。");
                return new ToolboxDisplaySettingsStore();
            }
            return new(Path.Combine(root, "Alrato", "CAD.Kit", "Navigation", "Toolbox", "Display.json"));
        }

        internal int? ReadFontSize()
        {
            if (_path is null) return null;
            try
            {
                // FileShare.Delete lets another session replace the file while this read is still
                // open.
                using var input = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                // A document without the fontSize key reads as null, and no range check is done
                // here.
                var value = new DataContractJsonSerializer(typeof(DisplaySettings)).ReadObject(input) as DisplaySettings;
                return value?.FontSize;
            }
            // 缺失、已被替换或仍被其他登录会话读取属于可预期状态；不得影响工具箱启动。
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or SerializationException or XmlException)
            {
                Debug.WriteLine($"[FsCadTools] 读取工具箱字号失败：{ex}");
                return null;
            }
        }

        /// <summary>保存失败只影响下次启动偏好；当前会话字号仍由调用方保留。</summary>
        internal bool TrySaveFontSize(int fontSize)
        {
            if (_path is null) return false;
            string? temporary = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The GUID suffix gives each save its own temporary name. CreateNew fails rather
                // than overwrite an existing file.
                var candidate = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var output = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set only after the file was created, so the finally block deletes only a
                    // file this call made.
                    temporary = candidate;
                    new DataContractJsonSerializer(typeof(DisplaySettings))
                        .WriteObject(output, new DisplaySettings { FontSize = fontSize });
                    // Flushing to disk before the swap means the replaced file is complete.
                    output.Flush(true);
                }
                // File.Replace needs an existing target, so a first save uses Move instead.
                if (File.Exists(_path)) File.Replace(candidate, _path, null);
                else
                {
                    try { File.Move(candidate, _path); }
                    catch (IOException) when (File.Exists(_path))
                    {
                        // 其他会话已同时创建目标文件；改用副本替换，以最后一次保存为准。
                        File.Replace(candidate, _path, null);
                    }
                }
                // Clearing this tells the finally block that the temporary file has become the
                // target and must not be deleted.
                temporary = null; return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or SerializationException)
            {
                Debug.WriteLine($"[FsCadTools] 保存工具箱字号失败：{ex}");
                return false;
            }
            finally
            {
                // A cleanup failure is only logged; the save result is already decided.
                if (temporary is not null)
                {
                    try { File.Delete(temporary); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                    { Debug.WriteLine($"[FsCadTools] 清理字号临时文件失败：{ex}"); }
                }
            }
        }

        [DataContract]
        private sealed class DisplaySettings
        {
            /// <summary>
            /// Nullable, so a missing key deserializes as null instead of zero.
            /// </summary>
            [DataMember(Name = "fontSize")]
            public int? FontSize { get; set; }
        }
    }
}
