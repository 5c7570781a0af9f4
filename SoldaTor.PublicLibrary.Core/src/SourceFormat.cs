/*
 * Scans a library source directory and classifies it by the format marker and schema version in
 * each resource's resource.json. Inspect walks each kind root from ResourceLayout.Kinds and
 * rejects linked ancestors at every level. It counts every subdirectory as a resource and gathers
 * distinct versions plus per-file problems. It then picks one state by priority.
 * SourceFormatInspection holds the result and turns the version-related states into a user
 * message.
 */
using System.Text;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Core;

public enum SourceFormatState { Empty, Current, NeedsMigration, UnsupportedVersion, MixedVersions, Invalid }

public sealed class SourceFormatInspection
{
  internal SourceFormatInspection(SourceFormatState state, int resourceCount, IReadOnlyList<int> versions, IReadOnlyList<string> problems)
  {
    State = state; ResourceCount = resourceCount; SchemaVersions = versions; Problems = problems;
  }
  public SourceFormatState State { get; }
  public int ResourceCount { get; }
  public IReadOnlyList<int> SchemaVersions { get; }
  public IReadOnlyList<string> Problems { get; }
  /// <summary>
  /// Invalid, Empty and Current are all false here, so a file problem alone never asks for a
  /// different reader.
  /// </summary>
  public bool RequiresDifferentReader => State is SourceFormatState.NeedsMigration or SourceFormatState.UnsupportedVersion or SourceFormatState.MixedVersions;
  /// <summary>
  /// Empty, Current and Invalid all fall through to an empty message; the migration text embeds the
  /// constant 2 as the supported schema.
  /// </summary>
  public string UserMessage => State switch
  {
    SourceFormatState.NeedsMigration => $"此来源含旧版公共库资料（schema {string.Join("、", SchemaVersions)}），当前程序只读取 schema {2}。请先使用资料升级工具；原资料未修改。",
    SourceFormatState.UnsupportedVersion => "此来源含当前程序不支持的公共库格式（schema " + string.Join("、", SchemaVersions) + "）。请更新程序或联系管理员，暂不能写入此来源。",
    SourceFormatState.MixedVersions => "此来源混用了多个公共库 schema（" + string.Join("、", SchemaVersions) + "），不能按单一版本升级或写入。请先检查来源资料。",
    _ => string.Empty,
  };
}

/// <summary>
/// Reads resource format markers without deserializing resource payloads.
/// </summary>
public static class SourceFormatInspector
{
  /// <summary>
  /// Passing true to throw on invalid bytes makes malformed UTF-8 raise DecoderFallbackException,
  /// which the catch below records as a problem.
  /// </summary>
  private static readonly UTF8Encoding Utf8 = new(false, true);

  public static SourceFormatInspection Inspect(string sourceRoot)
  {
    string root = Path.GetFullPath(sourceRoot ?? throw new ArgumentNullException(nameof(sourceRoot)));
    if (!Directory.Exists(root)) throw new DirectoryNotFoundException("公共库来源目录不存在。");
    PhysicalLibraryPath.RejectLinkedAncestors(root);
    SortedSet<int> versions = [];
    List<string> problems = [];
    int count = 0;
    foreach (string kind in ResourceLayout.Kinds)
    {
      string kindRoot = Path.Combine(root, ResourceLayout.Root(kind));
      if (!Directory.Exists(kindRoot)) continue;
      PhysicalLibraryPath.RejectLinkedAncestors(kindRoot);
      foreach (string directory in Directory.EnumerateDirectories(kindRoot))
      {
        PhysicalLibraryPath.RejectLinkedAncestors(directory);
        // The count rises before the file is read, so a folder whose resource.json fails still
        // counts in ResourceCount.
        count++;
        string path = Path.Combine(directory, "resource.json");
        try
        {
          PhysicalLibraryPath.RejectLinkedAncestors(path);
          // The read is capped at 1048576 bytes (1 MiB).
          byte[] bytes = ResourceStorageFiles.ReadBounded(path, 1048576L);
          using JsonDocument document = JsonDocument.Parse(Utf8.GetString(bytes), new JsonDocumentOptions { MaxDepth = 32 });
          JsonElement rootElement = document.RootElement;
          // The Count checks reject duplicate "format" or "schemaVersion" names. TryGetInt32 also
          // rejects values such as 2.5 or numbers beyond Int32.
          if (rootElement.ValueKind != JsonValueKind.Object || rootElement.EnumerateObject().Count(property => property.Name == "format") != 1
            || rootElement.EnumerateObject().Count(property => property.Name == "schemaVersion") != 1
            || !rootElement.TryGetProperty("format", out JsonElement format)
            || format.ValueKind != JsonValueKind.String || format.GetString() != "lightning-public-library-resource"
            || !rootElement.TryGetProperty("schemaVersion", out JsonElement schema)
            || schema.ValueKind != JsonValueKind.Number
            || !schema.TryGetInt32(out int version))
            throw new ResourceContractException("资源格式标记或 schemaVersion 无效。");
          versions.Add(version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or DecoderFallbackException or ResourceContractException)
        {
          // The failure is recorded against its path, and the scan goes on with the next folder.
          problems.Add(path + "：" + exception.Message);
        }
      }
    }
    int[] observed = [.. versions];
    // Version states outrank problems. Versions {1,2} give MixedVersions, {3} or {0} give
    // UnsupportedVersion, and {1} gives NeedsMigration. {2} plus one unreadable file gives
    // Invalid.
    SourceFormatState state = observed.Length > 1 ? SourceFormatState.MixedVersions
      : observed.Any(version => version is < 1 or > 2) ? SourceFormatState.UnsupportedVersion
      : observed.Any(version => version < 2) ? SourceFormatState.NeedsMigration
      : problems.Count > 0 ? SourceFormatState.Invalid
      : count == 0 ? SourceFormatState.Empty : SourceFormatState.Current;
    // SortedSet yields the versions in ascending order, so SchemaVersions and the messages list
    // them smallest first.
    return new SourceFormatInspection(state, count, observed, problems);
  }
}
