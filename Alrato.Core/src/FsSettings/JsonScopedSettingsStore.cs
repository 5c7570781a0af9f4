/*
 * Persists typed settings as named sections of one JSON file per scope, with the file path chosen
 * by ScopedSettingsPathOptions. Each file holds a schema version and a map from section key to raw
 * JSON, so a section is turned into the caller's type only when it is asked for. Reads go straight
 * to the file. Saves and updates first take an exclusive lock file next to the settings file, then
 * read the whole document, replace one section, write a temporary file and swap it in. Failures on
 * both paths surface as ScopedSettingsPersistenceException with the cause attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 基于 JSON 文件实现 section 级作用域设置读写。
    /// </summary>
    public sealed class JsonScopedSettingsStore : IAtomicScopedSettingsStore, IScopedSettingsStore
    {
        private const int CurrentSchemaVersion = 1;
        /// <summary>
        /// Together with the retry delay this gives a lock window of about 33 attempts, one every
        /// 15 ms, until 500 ms have passed; after that a TimeoutException is thrown.
        /// </summary>
        private const int WriteLockWaitMilliseconds = 500;
        private const int WriteLockRetryMilliseconds = 15;
        /// <summary>
        /// Windows system error codes for sharing and lock violations, compared against the low 16
        /// bits of IOException.HResult in AcquireWriteLock.
        /// </summary>
        private const int SharingViolation = 32;
        private const int LockViolation = 33;
        /// <summary>
        /// Shared by every read and write, so section payloads use camelCase names, and relaxed
        /// escaping writes non-ASCII text such as Chinese as-is.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private readonly ScopedSettingsPathOptions _pathOptions;

        public JsonScopedSettingsStore(ScopedSettingsPathOptions pathOptions)
        {
            _pathOptions = pathOptions ?? throw new ArgumentNullException(nameof(pathOptions));
        }

        public T LoadSection<T>(SettingsScope scope, string sectionKey, string projectRoot = null)
        {
            ValidateSectionKey(sectionKey);
            var filePath = _pathOptions.ResolveFilePath(scope, projectRoot);
            // A missing file returns default(T) without any wrapping, and a missing section below
            // does the same.
            if (!File.Exists(filePath))
                return default;

            // Reads take no write lock, and any read, parse, schema or deserialization failure is
            // wrapped together with the path.
            try
            {
                var document = ReadDocument(filePath);
                if (!document.Sections.TryGetValue(sectionKey, out var element))
                    return default;

                return JsonSerializer.Deserialize<T>(element, SerializerOptions);
            }
            catch (Exception ex)
            {
                throw new ScopedSettingsPersistenceException("读取", filePath, ex);
            }
        }

        public void SaveSection<T>(SettingsScope scope, string sectionKey, T value, string projectRoot = null)
        {
            ValidateSectionKey(sectionKey);
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // The delegate ignores the current document, so the stored section is overwritten
            // whatever it held.
            WriteSection(scope, sectionKey, _ => value, projectRoot);
        }

        public T UpdateSection<T>(
            SettingsScope scope,
            string sectionKey,
            Func<T, T> update,
            string projectRoot = null)
        {
            ValidateSectionKey(sectionKey);
            if (update == null)
                throw new ArgumentNullException(nameof(update));

            // The read-modify-write runs inside WriteSection's lock, so another writer going
            // through this store cannot save between reading the old value and writing the new
            // one.
            return WriteSection(scope, sectionKey, document =>
            {
                // A missing section passes default(T) to the update, for example null for a class
                // or 0 for an int, while a stored JSON null throws below instead.
                if (!document.Sections.TryGetValue(sectionKey, out var element))
                    return update(default);

                var current = JsonSerializer.Deserialize<T>(element, SerializerOptions);
                if (current == null)
                    throw new InvalidDataException($"设置 section“{sectionKey}”的内容为空。");

                return update(current);
            }, projectRoot);
        }

        private T WriteSection<T>(
            SettingsScope scope,
            string sectionKey,
            Func<ScopedSettingsDocument, T> getValue,
            string projectRoot)
        {
            var filePath = _pathOptions.ResolveFilePath(scope, projectRoot);
            string temporaryPath = null;
            try
            {
                // The directory must exist before locking because the lock file lives beside the
                // settings file, and the temporary file is placed there too so the final Replace
                // or Move stays in one folder.
                var directory = Path.GetDirectoryName(filePath);
                if (string.IsNullOrWhiteSpace(directory))
                    throw new InvalidOperationException("无法确定设置文件目录。");

                Directory.CreateDirectory(directory);
                using (AcquireWriteLock(filePath))
                {
                    var fileExists = File.Exists(filePath);
                    // The document is read only after the lock is held, so the change is applied
                    // to the latest saved content.
                    var document = fileExists
                        ? ReadDocument(filePath)
                        : new ScopedSettingsDocument();
                    var value = getValue(document);
                    if (value == null)
                        throw new InvalidOperationException("设置更新必须返回要保存的值。");

                    // Only this key is replaced, and every other section keeps its raw JSON
                    // untouched.
                    document.Sections[sectionKey] = JsonSerializer.SerializeToElement(value, SerializerOptions);
                    // Each save gets a unique dot-prefixed name such as '.settings.json.<32 hex
                    // digits>.tmp', so concurrent or leftover temporary files never collide.
                    temporaryPath = Path.Combine(
                        directory,
                        $".{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");
                    var content = JsonSerializer.Serialize(document, SerializerOptions);
                    File.WriteAllText(temporaryPath, content, new UTF8Encoding(false));

                    // File.Replace needs an existing destination, so the first save moves the
                    // temporary file into place instead.
                    if (fileExists)
                        File.Replace(temporaryPath, filePath, null);
                    else
                        File.Move(temporaryPath, filePath);

                    // Cleared only after the swap succeeds, so the finally block deletes the
                    // temporary file only when the write or the swap failed.
                    temporaryPath = null;
                    return value;
                }
            }
            catch (ScopedSettingsPersistenceException)
            {
                // Failures that are already wrapped pass through unchanged rather than being
                // wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                // Lock timeouts, IO errors, invalid data and a null update result all end up here
                // and are reported as a save failure.
                throw new ScopedSettingsPersistenceException("保存", filePath, ex);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the exception that caused
                // the failure.
                if (!string.IsNullOrWhiteSpace(temporaryPath) && File.Exists(temporaryPath))
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        private static FileStream AcquireWriteLock(string filePath)
        {
            // The lock is a separate file held open with no sharing, and disposing the returned
            // stream releases it. The file itself stays on disk and is reopened by later saves.
            var lockPath = filePath + ".lock";
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return new FileStream(
                        lockPath,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None);
                }
                catch (IOException ex) when ((ex.HResult & 0xFFFF) is SharingViolation or LockViolation)
                {
                    // Only sharing and lock violations are retried, and any other IOException
                    // propagates at once.
                    if (stopwatch.ElapsedMilliseconds >= WriteLockWaitMilliseconds)
                        throw new TimeoutException("等待其他进程保存设置超时。", ex);

                    Thread.Sleep(WriteLockRetryMilliseconds);
                }
            }
        }

        private static ScopedSettingsDocument ReadDocument(string filePath)
        {
            // Opened with wide sharing, so an open reader does not stop another process from
            // writing, replacing or deleting the file.
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var document = JsonSerializer.Deserialize<ScopedSettingsDocument>(
                reader.ReadToEnd(),
                SerializerOptions);
            if (document == null)
                throw new InvalidDataException("设置文件内容为空。");

            // Only schema version 1 is accepted. A file without the property keeps the initializer
            // value, which equals the current version.
            if (document.SchemaVersion != CurrentSchemaVersion)
                throw new InvalidDataException($"不支持的设置文件版本：{document.SchemaVersion}。");

            // A JSON null for sections leaves the property null, so it is replaced with an empty
            // ordinal map before callers index into it.
            document.Sections ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            return document;
        }

        private static void ValidateSectionKey(string sectionKey)
        {
            if (string.IsNullOrWhiteSpace(sectionKey))
                throw new ArgumentException("设置 section 名称不能为空。", nameof(sectionKey));
        }

        [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
        private sealed class ScopedSettingsDocument
        {
            /// <summary>
            /// The explicit names fix the on-disk shape as {"schemaVersion":1,"sections":{...}}.
            /// </summary>
            [JsonPropertyName("schemaVersion")]
            public int SchemaVersion { get; set; } = CurrentSchemaVersion;

            [JsonPropertyName("sections")]
            public Dictionary<string, JsonElement> Sections { get; set; }
                = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }
    }
}
