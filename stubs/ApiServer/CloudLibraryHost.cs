// Stand-in of the client's API server (not the real server): the cloud library, served from a
// folder. Each sub-folder whose name is a valid space id is a library space; its manifest is
// computed from the resource files in it (sizes and sha256, 034's ManifestJson/ResourceLayout
// rules) and kept in its library.manifest.json, which gets a new generation whenever the files
// differ from it. Download and upload URLs are one-off tickets on this server. A publish is
// prepared, its files uploaded to a staging folder, and the commit copies them into the space as
// a new generation.
using SoldaTor.PublicLibrary.Contracts;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ApiServer;

internal sealed class CloudLibraryHost
{
    private static readonly Regex SpacePattern = new("^[a-z0-9][a-z0-9-]{1,62}$", RegexOptions.CultureInvariant);
    private static readonly TimeSpan DownloadLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan PublishLifetime = TimeSpan.FromHours(1);
    private const string ContentType = "application/octet-stream";
    private const int SupportedPublicationProtocol = 2;

    private readonly object _gate = new();
    private readonly string _root;
    private readonly string _baseUrl;
    private readonly Dictionary<string, DownloadTicket> _downloads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Publish Publish, CloudLibraryManifestFile File)> _uploads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Publish> _publishes = new(StringComparer.Ordinal);

    public CloudLibraryHost(string root, string baseUrl)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("公共库目录不存在：" + root);
        _root = root;
        _baseUrl = baseUrl;
    }

    public List<CloudLibrarySpaceInfo> GetSpaces()
    {
        lock (_gate)
        {
            return Directory.GetDirectories(_root)
                .Select(Path.GetFileName)
                .Where(name => SpacePattern.IsMatch(name))
                .OrderBy(name => name, StringComparer.Ordinal)
                .Select(id => new CloudLibrarySpaceInfo { Id = id, DisplayName = Current(id).DisplayName, CanPublish = true })
                .ToList();
        }
    }

    public CloudLibraryFormatStatus GetFormatStatus(string? spaceId)
    {
        lock (_gate)
        {
            var manifest = Current(spaceId);
            return new CloudLibraryFormatStatus
            {
                LibrarySpaceId = manifest.LibraryId,
                ResourceSchemaVersion = ManifestJson.GetResourceSchemaVersion(manifest),
                ManifestSchemaVersion = manifest.SchemaVersion,
                Generation = manifest.Generation
            };
        }
    }

    public CloudLibraryManifest GetManifest(string? spaceId)
    {
        lock (_gate) return Current(spaceId);
    }

    public CloudLibraryDownloadBatch CreateDownloadUrls(DownloadUrlsBody body)
    {
        RequireSchema(body.ClientResourceSchemaVersion, body.ClientManifestSchemaVersion);
        if (body.Paths == null || body.Paths.Count == 0) throw new ApiError(400, "至少需要一个下载文件路径。");
        lock (_gate)
        {
            var manifest = Current(body.LibrarySpaceId);
            if (body.SnapshotPublishId != null && body.SnapshotPublishId != manifest.PublishId)
                throw new ApiError(409, "快照 " + body.SnapshotPublishId + " 已不是云端当前版本。");
            var expires = UtcNow() + DownloadLifetime;
            var batch = new CloudLibraryDownloadBatch { LibrarySpaceId = manifest.LibraryId, Generation = manifest.Generation, ExpiresAtUtc = expires };
            foreach (var path in body.Paths)
            {
                var file = manifest.Files.FirstOrDefault(f => f.Path == path)
                    ?? throw new ApiError(404, "文件不在云端库中：" + path);
                string ticket = NewId();
                _downloads[ticket] = new DownloadTicket(manifest.LibraryId, file, expires);
                batch.Files.Add(new CloudLibraryDownloadTicket { Path = file.Path, Size = file.Size, Sha256 = file.Sha256, Url = _baseUrl + "files/" + ticket });
            }
            return batch;
        }
    }

    public byte[] Download(string ticketId)
    {
        lock (_gate)
        {
            if (!_downloads.TryGetValue(ticketId, out var ticket)) throw new ApiError(404, "下载地址无效。");
            if (ticket.Expires < UtcNow()) throw new ApiError(403, "下载地址已过期。");
            var data = File.ReadAllBytes(Path.Combine(SpaceDirectory(ticket.SpaceId), ticket.File.Path));
            if (Sha256(data) != ticket.File.Sha256) throw new ApiError(410, "文件已被新版本替换：" + ticket.File.Path);
            return data;
        }
    }

    public CloudLibraryPublishPreparation Prepare(CloudLibraryPublishPrepareRequest request)
    {
        RequireProtocol(request.PublicationProtocolVersion);
        RequireSchema(request.ClientResourceSchemaVersion, request.ClientManifestSchemaVersion);
        if (!ResourceLayout.IsValidId(request.PublishId)) throw new ApiError(400, "上传 ID 无效。");
        if (request.Files == null || request.Files.Count == 0) throw new ApiError(400, "上传至少需要一项完整资料。");
        lock (_gate)
        {
            var current = Current(request.LibrarySpaceId);
            if (_publishes.TryGetValue(request.PublishId, out var publish))
            {
                // The same publish may be prepared again (new tickets) while it is pending.
                Expire(publish);
                if (publish.SpaceId != current.LibraryId || publish.Status != "pending")
                    throw new ApiError(409, "该上传已结束：" + publish.Status);
                if (!SameFiles(publish.Files, request.Files.OrderBy(f => f.Path, StringComparer.Ordinal).ToList()))
                    throw new ApiError(409, "上传文件与原上传计划不一致。");
            }
            else
            {
                if (request.BaseGeneration != current.Generation)
                    throw new ApiError(409, "云端库已更新到第 " + current.Generation + " 代，请先同步后再上传。");
                // The files must make a valid library together with what stays.
                ManifestJson.ValidateFiles(ManifestJson.MergeUpserts(current.Files, request.Files), requireSorted: true);
                publish = new Publish(current.LibraryId, request.PublishId, current.Generation,
                    request.Files.Select(ManifestJson.CloneFile).OrderBy(f => f.Path, StringComparer.Ordinal).ToList(),
                    UtcNow() + PublishLifetime);
                _publishes.Add(publish.PublishId, publish);
            }

            var preparation = new CloudLibraryPublishPreparation
            {
                LibrarySpaceId = publish.SpaceId,
                PublishId = publish.PublishId,
                BaseGeneration = publish.BaseGeneration,
                ExpiresAtUtc = publish.Expires
            };
            foreach (var file in publish.Files)
            {
                string ticket = NewId();
                _uploads[ticket] = (publish, file);
                preparation.Files.Add(new CloudLibraryUploadTicket
                {
                    Path = file.Path, Size = file.Size, Sha256 = file.Sha256, ContentType = ContentType, Url = _baseUrl + "uploads/" + ticket
                });
            }
            return preparation;
        }
    }

    public void Upload(string ticketId, byte[] data)
    {
        lock (_gate)
        {
            if (!_uploads.TryGetValue(ticketId, out var upload)) throw new ApiError(404, "上传地址无效。");
            Expire(upload.Publish);
            if (upload.Publish.Status != "pending") throw new ApiError(403, "上传已结束：" + upload.Publish.Status);
            if (data.Length != upload.File.Size || Sha256(data) != upload.File.Sha256)
                throw new ApiError(400, "上传内容与票据的大小或哈希不一致：" + upload.File.Path);
            string staged = Path.Combine(StagingDirectory(upload.Publish), upload.File.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            File.WriteAllBytes(staged, data);
            upload.Publish.Uploaded.Add(upload.File.Path);
        }
    }

    public CloudLibraryPublishCommitResult Commit(CloudLibraryPublishCommitRequest request)
    {
        RequireProtocol(request.PublicationProtocolVersion);
        RequireSchema(request.ClientResourceSchemaVersion, request.ClientManifestSchemaVersion);
        lock (_gate)
        {
            var spaceId = Current(request.LibrarySpaceId).LibraryId;
            if (!_publishes.TryGetValue(request.PublishId ?? "", out var publish) || publish.SpaceId != spaceId)
                throw new ApiError(404, "上传不存在：" + request.PublishId);
            Expire(publish);
            if (publish.Status == "committed") return publish.Result!;
            if (publish.Status != "pending") throw new ApiError(409, "上传已结束：" + publish.Status);
            var missing = publish.Files.FirstOrDefault(f => !publish.Uploaded.Contains(f.Path));
            if (missing != null) throw new ApiError(400, "文件尚未上传：" + missing.Path);

            var current = Current(spaceId);
            if (current.Generation != publish.BaseGeneration)
            {
                publish.Status = "conflicted";
                throw new ApiError(409, "云端库已更新到第 " + current.Generation + " 代，本次上传未提交。");
            }

            string staging = StagingDirectory(publish);
            foreach (var file in publish.Files)
            {
                string target = Path.Combine(SpaceDirectory(spaceId), file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(staging, file.Path), target, overwrite: true);
            }
            Directory.Delete(staging, recursive: true);

            var manifest = WriteGeneration(current, ComputeFiles(SpaceDirectory(spaceId)), publish.PublishId);
            publish.Status = "committed";
            publish.Result = new CloudLibraryPublishCommitResult { PublishId = publish.PublishId, Manifest = manifest };
            return publish.Result;
        }
    }

    public CloudLibraryPublishStatusResult GetPublishResult(string? spaceId, string? publishId)
    {
        lock (_gate)
        {
            var space = Current(spaceId).LibraryId;
            if (publishId == null || !_publishes.TryGetValue(publishId, out var publish) || publish.SpaceId != space)
                return new CloudLibraryPublishStatusResult { PublishId = publishId ?? "", Status = "unknown" };
            Expire(publish);
            return new CloudLibraryPublishStatusResult { PublishId = publish.PublishId, Status = publish.Status, Result = publish.Result };
        }
    }

    /// <summary>The space's manifest, written anew as the next generation when its files changed.</summary>
    private CloudLibraryManifest Current(string? spaceId)
    {
        string directory = SpaceDirectory(spaceId);
        var files = ComputeFiles(directory);
        string manifestPath = Path.Combine(directory, ManifestJson.FileName);
        var stored = File.Exists(manifestPath)
            ? ManifestJson.Parse(File.ReadAllText(manifestPath, Encoding.UTF8), spaceId!)
            : null;
        if (stored != null && SameFiles(stored.Files, files)) return stored;
        return WriteGeneration(stored ?? new CloudLibraryManifest { LibraryId = spaceId!, DisplayName = spaceId! }, files, NewId());
    }

    private CloudLibraryManifest WriteGeneration(CloudLibraryManifest previous, List<CloudLibraryManifestFile> files, string publishId)
    {
        var now = UtcNow();
        var manifest = new CloudLibraryManifest
        {
            LibraryId = previous.LibraryId,
            DisplayName = previous.DisplayName,
            ResourceSchemaVersion = previous.ResourceSchemaVersion ?? ManifestJson.SchemaVersion,
            Generation = previous.Generation + 1,
            PublishId = publishId,
            PublishedAtUtc = new DateTimeOffset(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero),
            Files = files
        };
        File.WriteAllText(Path.Combine(SpaceDirectory(manifest.LibraryId), ManifestJson.FileName),
            ManifestJson.Serialize(manifest), new UTF8Encoding(false));
        return manifest;
    }

    /// <summary>Resource files of a space (other files are not part of the library), sorted by path.</summary>
    private static List<CloudLibraryManifestFile> ComputeFiles(string directory)
    {
        var files = new List<CloudLibraryManifestFile>();
        foreach (var fullPath in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            string path = fullPath.Substring(directory.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
            try
            {
                ResourceLayout.ParseFilePath(path);
            }
            catch (ResourceContractException)
            {
                continue;
            }
            files.Add(new CloudLibraryManifestFile { Path = path, Size = new FileInfo(fullPath).Length, Sha256 = Sha256(File.ReadAllBytes(fullPath)) });
        }
        return files.OrderBy(f => f.Path, StringComparer.Ordinal).ToList();
    }

    private string SpaceDirectory(string? spaceId)
    {
        string directory = Path.Combine(_root, spaceId ?? "");
        if (spaceId == null || !SpacePattern.IsMatch(spaceId) || !Directory.Exists(directory))
            throw new ApiError(404, "云端库空间不存在：" + spaceId);
        return directory;
    }

    private string StagingDirectory(Publish publish) => Path.Combine(_root, ".publish", publish.PublishId);

    private static void Expire(Publish publish)
    {
        if (publish.Status == "pending" && publish.Expires < UtcNow()) publish.Status = "expired";
    }

    private static bool SameFiles(List<CloudLibraryManifestFile> left, List<CloudLibraryManifestFile> right) =>
        left.Count == right.Count && left.Zip(right, (a, b) => a.Path == b.Path && a.Size == b.Size && a.Sha256 == b.Sha256).All(same => same);

    private static void RequireSchema(int resourceSchema, int manifestSchema)
    {
        if (resourceSchema != ManifestJson.SchemaVersion || manifestSchema != ManifestJson.SchemaVersion)
            throw new ApiError(400, $"客户端资料格式（资源 {resourceSchema}、清单 {manifestSchema}）不受支持，需要 {ManifestJson.SchemaVersion}/{ManifestJson.SchemaVersion}。");
    }

    private static void RequireProtocol(int version)
    {
        if (version != SupportedPublicationProtocol) throw new ApiError(400, "不支持的发布协议版本：" + version);
    }

    private static DateTimeOffset UtcNow() => DateTimeOffset.UtcNow;

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    private sealed class DownloadTicket
    {
        public DownloadTicket(string spaceId, CloudLibraryManifestFile file, DateTimeOffset expires)
        {
            SpaceId = spaceId;
            File = file;
            Expires = expires;
        }

        public string SpaceId { get; }
        public CloudLibraryManifestFile File { get; }
        public DateTimeOffset Expires { get; }
    }

    private sealed class Publish
    {
        public Publish(string spaceId, string publishId, long baseGeneration, List<CloudLibraryManifestFile> files, DateTimeOffset expires)
        {
            SpaceId = spaceId;
            PublishId = publishId;
            BaseGeneration = baseGeneration;
            Files = files;
            Expires = expires;
        }

        public string SpaceId { get; }
        public string PublishId { get; }
        public long BaseGeneration { get; }
        public List<CloudLibraryManifestFile> Files { get; }
        public DateTimeOffset Expires { get; }
        public HashSet<string> Uploaded { get; } = new(StringComparer.Ordinal);
        public string Status { get; set; } = "pending";
        public CloudLibraryPublishCommitResult? Result { get; set; }
    }
}

internal sealed class DownloadUrlsBody
{
    public string LibrarySpaceId { get; set; } = "";
    public List<string> Paths { get; set; } = new();
    public int ClientResourceSchemaVersion { get; set; }
    public int ClientManifestSchemaVersion { get; set; }
    public string? SnapshotPublishId { get; set; }
}
