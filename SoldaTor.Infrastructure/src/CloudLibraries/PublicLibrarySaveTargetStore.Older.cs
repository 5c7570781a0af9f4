/*
 * Remembers the last library source the user saved into, as a small JSON file in the user's
 * application data folder. Load never throws: any missing, unreadable or invalid content yields
 * null. Save rejects invalid IDs and writes through a temporary file, replacing the old one so the
 * previous copy stays as ".bak".
 */
using System;
using System.IO;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// 记录用户最近一次保存到的公共库来源。
    /// 该类只返回已校验来源标识；不得持久化服务器、账户或下载地址。
    /// </summary>
    public sealed class PublicLibrarySaveTargetStore
    {
        private readonly string _filePath;

        /// <summary>
        /// 创建保存目标存储。
        /// </summary>
        public PublicLibrarySaveTargetStore()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SoldaTor", "UserProfiles", "LastPublicLibrarySaveTarget.json"))
        {
        }

        /// <summary>
        /// 使用测试可替换的配置文件路径创建存储。
        /// </summary>
        /// <param name="filePath">本地用户配置文件路径。</param>
        public PublicLibrarySaveTargetStore(string filePath)
        {
            _filePath = Path.GetFullPath(filePath ?? throw new ArgumentNullException(nameof(filePath)));
        }

        /// <summary>
        /// 读取最近一次保存目标的来源标识。
        /// </summary>
        /// <returns>合法来源标识；文件缺失或损坏时返回 null。</returns>
        public string Load()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return null;
                }

                using (var stream = File.OpenRead(_filePath))
                {
                    // Default serializer options are used both here and in Save, so the property
                    // names are written and read in the same PascalCase form.
                    var value = JsonSerializer.Deserialize<SaveTarget>(stream);
                    // Only schema version 1 with a valid space ID is returned. A null document
                    // also gives null.
                    return value?.SchemaVersion == 1 && CloudLibraryPath.IsValidSpaceId(value.Id)
                        ? value.Id
                        : null;
                }
            }
            catch (Exception)
            {
                // 保存目标只用于选择初始可见来源；配置不可读不得阻断共享库窗打开。
                return null;
            }
        }

        /// <summary>
        /// 原子保存最近一次保存目标的来源标识。
        /// </summary>
        /// <param name="id">最近写入来源 ID。</param>
        public void Save(string id)
        {
            if (!CloudLibraryPath.IsValidSpaceId(id))
            {
                throw new CloudLibraryContractException("保存目标的来源 ID 无效。");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            // A unique temporary name with CreateNew, flushed to disk and then swapped in, means
            // readers never see a half-written file.
            var tempPath = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, new SaveTarget { SchemaVersion = 1, Id = id });
                    stream.Flush(true);
                }

                if (File.Exists(_filePath))
                {
                    File.Replace(tempPath, _filePath, _filePath + ".bak", ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(tempPath, _filePath);
                }
            }
            finally
            {
                // The temporary file remains only if the write or swap failed.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        private sealed class SaveTarget
        {
            public int SchemaVersion { get; set; }
            /// <summary>
            /// A file without an Id keeps this empty default, which then fails the ID validity
            /// check in Load.
            /// </summary>
            public string Id { get; set; } = string.Empty;
        }
    }
}
