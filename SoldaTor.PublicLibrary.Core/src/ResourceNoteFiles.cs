using System.Text;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

/// <summary>
/// Readable "资料摘要" text files kept in node and edge resource folders. A note starts with a
/// marker line naming its resource, which is how reads tell it from a user's file; it is rebuilt
/// from the record and never counts as a resource file.
/// </summary>
internal static class ResourceNoteFiles
{
    private const string Extension = ".txt";
    private const long MaximumNoteBytes = 1024 * 1024;
    private static readonly UTF8Encoding Utf8 = new(false);

    public static bool Supports(string kind) => kind is "node" or "edge";

    public static string KindLabel(string kind) => kind switch { "node" => "节点", "edge" => "收边", _ => "板材" };

    private static string Marker(string kind, string id) => "资料摘要 " + kind + "/" + id;

    public static bool IsRecognizedNote(string file, string kind, string id)
    {
        if (!Supports(kind) || !string.Equals(Path.GetExtension(file), Extension, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            if (!File.Exists(StorageFilePath.ForIo(file))) return false;
            var text = Utf8.GetString(ResourceStorageFiles.ReadBounded(file, MaximumNoteBytes));
            var end = text.IndexOf('\n');
            return (end < 0 ? text : text.Substring(0, end)).TrimEnd('\r') == Marker(kind, id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ResourceContractException)
        {
            return false;
        }
    }

    public static string FormatFileName(LibraryResource resource)
    {
        var stem = string.IsNullOrWhiteSpace(resource.Code) ? resource.Name : resource.Code + " " + resource.Name;
        return SanitizeFileName(SafeSubstring((stem ?? string.Empty).Trim(), 80));
    }

    /// <summary>
    /// Replaces characters a Windows file name cannot hold and gives the note file name for the
    /// cleaned text; an empty result becomes "_".
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']));
        var clean = new string((name ?? string.Empty).Select(ch => ch < ' ' || invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.', ' ');
        return (clean.Length == 0 ? "_" : clean) + Extension;
    }

    /// <summary>
    /// Cuts to at most length characters without splitting a surrogate pair.
    /// </summary>
    public static string SafeSubstring(string value, int length)
    {
        value ??= string.Empty;
        if (length <= 0) return string.Empty;
        if (value.Length <= length) return value;
        var cut = char.IsHighSurrogate(value[length - 1]) ? length - 1 : length;
        return value.Substring(0, cut);
    }

    public static void WriteNote(ResourceRecord record, ResourceCatalog catalog, List<string> warnings)
    {
        var folder = Path.GetDirectoryName(record.MetadataPath)!;
        try
        {
            var target = Path.Combine(folder, FormatFileName(record.Resource));
            var bytes = Utf8.GetBytes(Format(record, catalog));
            // A note left under an older name (the code or name changed) is removed; a user's
            // text file has no marker and is left alone.
            foreach (var file in StorageFilePath.Files(folder))
                if (!string.Equals(file, target, StringComparison.OrdinalIgnoreCase) && IsRecognizedNote(file, record.Key.Kind, record.Key.Id))
                    File.Delete(StorageFilePath.ForIo(file));
            if (File.Exists(StorageFilePath.ForIo(target)))
            {
                if (!IsRecognizedNote(target, record.Key.Kind, record.Key.Id))
                    throw new IOException("名称与用户文件冲突，已保留原文件。");
                if (ResourceStorageFiles.ReadBounded(target, MaximumNoteBytes).SequenceEqual(bytes)) return;
            }
            ResourceStorageFiles.WriteAtomic(target, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ResourceContractException or ArgumentException or NotSupportedException)
        {
            warnings.Add("资料摘要未更新（" + folder + "）：" + ex.Message);
        }
    }

    private static string Format(ResourceRecord record, ResourceCatalog catalog)
    {
        var kind = record.Key.Kind;
        var text = new StringBuilder();
        text.Append(Marker(kind, record.Key.Id)).Append('\n');
        var values = ResourceFieldDiff.Values(record.Resource);
        foreach (var field in ResourceFields.ForKind(kind))
        {
            var value = values[field.Path];
            string display;
            if (field.Path == "/data/edgeIds")
                display = string.Join("、", value.EnumerateArray().Select(id => Describe(catalog, "edge", id.GetString()!)));
            else if (field.IsList)
                display = string.Join("、", value.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText()));
            else display = field.Display(value);
            text.Append(field.Label).Append('：').Append(display).Append('\n');
        }
        if (record.Resource is EdgeResource)
        {
            var nodes = ResourceOperations.ReferencingNodes(record, catalog.Resources);
            text.Append("引用此收边的节点：").Append(string.Join("、", nodes.Select(node => Label(node.Resource)))).Append('\n');
        }
        return text.ToString();
    }

    private static string Describe(ResourceCatalog catalog, string kind, string id)
    {
        var match = catalog.Resources.FirstOrDefault(r => r.Key.Kind == kind && r.Key.Id == id);
        return match is null ? id : Label(match.Resource);
    }

    private static string Label(LibraryResource resource) =>
        string.IsNullOrWhiteSpace(resource.Code) ? resource.Name : resource.Code + " " + resource.Name;
}

/// <summary>
/// Windows .lnk files, written and read through the shell's scripting object.
/// </summary>
internal static class WindowsShortcut
{
    public static string? TryGetTargetPath(string shortcutPath)
    {
        var shortcut = Open(shortcutPath);
        var target = (string?)Invoke(shortcut, "TargetPath", System.Reflection.BindingFlags.GetProperty);
        return string.IsNullOrEmpty(target) ? null : target;
    }

    public static void CreateOrUpdate(string shortcutPath, string targetDirectory, string description)
    {
        var shortcut = Open(shortcutPath);
        Invoke(shortcut, "TargetPath", System.Reflection.BindingFlags.SetProperty, targetDirectory);
        Invoke(shortcut, "Description", System.Reflection.BindingFlags.SetProperty, description);
        Invoke(shortcut, "Save", System.Reflection.BindingFlags.InvokeMethod);
    }

    private static object Open(string shortcutPath)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new NotSupportedException("此系统不能创建快捷方式。");
        var shell = Activator.CreateInstance(type)!;
        return Invoke(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, shortcutPath)!;
    }

    private static object? Invoke(object target, string name, System.Reflection.BindingFlags flags, params object[] args)
    {
        try { return target.GetType().InvokeMember(name, flags, null, target, args); }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }
}
