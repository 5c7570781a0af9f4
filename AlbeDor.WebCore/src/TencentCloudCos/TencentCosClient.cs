/*
 * Wraps the COS XML SDK for one bucket and adds an optional root prefix to every object key before
 * upload, download, existence checks and deletes. The static helpers run a round trip for one file
 * at a time. A startup argument made of the scheme, a file id and a model id is resolved through
 * an HTTP API to a COS key and file name. That file is downloaded into the temp directory, and its
 * key, local path and write time are kept in static fields. UploadSavedFileToTencentCos reads that
 * shared state, so it only acts after a successful download and only on that same path.
 */
using COSXML;
using COSXML.Auth;
using COSXML.Callback;
using COSXML.Model.Object;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
        


namespace AlbeDor.WebCore.TencentCloudCos;

public sealed class TencentCosClient
{
    /// <summary>
    /// Fallback credential lifetime of 600 seconds, used when the options give a zero or negative
    /// duration.
    /// </summary>
    private const long DefaultCredentialDurationSeconds = 600L;
    /// <summary>
    /// Prefix that a startup argument must begin with, compared case-insensitively; it is cut off
    /// before the id and the model id are split.
    /// </summary>
    private const string OpCaldeVikScheme = "OpCaldeVik://";
    /// <summary>
    /// Used when the config file is missing, lacks this value, holds a blank value or fails to
    /// parse.
    /// </summary>
    private const string DefaultOpCaldeVikApiSite = "http://localhost:5005";
    private const string DefaultDownloadOssPath = "/api";
    private const string DefaultUploadToForgePath = "api/upload/toForge";
    private readonly CosXml cosXml;
    private readonly string bucket;
    private readonly string rootPath;

    /// <summary>
    /// Static state written by DownloadTencentCosFileToLocal and read by
    /// UploadSavedFileToTencentCos; it holds only the last downloaded file, so a second download
    /// replaces it.
    /// </summary>
    public static string FileKey;
    public static string LocalFilePath;
    public static DateTime LastWriteTime;
    public static string ModelId;

    /// <summary>
    /// Replaced by the configured site during the startup download; the upload notification falls
    /// back to the same literal when this is blank.
    /// </summary>
    public static string ApiSite = "https://cloud.example:8034";
    public static string UploadToForgePath = "api/upload/toForge";

    /// <summary>
    /// Throws on null options or on any value Validate rejects. The root path is normalized once
    /// here, so NormalizeObjectKey can join it with a single '/'.
    /// </summary>
    public TencentCosClient(TencentCosOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        options.Validate();

        bucket = options.Bucket;
        rootPath = NormalizeRootPath(options.RootPath);

        var config = new CosXmlConfig.Builder()
            .IsHttps(options.UseHttps)
            .SetRegion(options.Region)
            .SetDebugLog(options.EnableDebugLog)
            .Build();

        QCloudCredentialProvider credentialProvider;
        // With a session token the provider uses temporary credentials and the given expiry time;
        // otherwise it uses the permanent id and key with a lifetime in seconds.
        if (!string.IsNullOrWhiteSpace(options.SessionToken))
        {
            credentialProvider = new DefaultSessionQCloudCredentialProvider(
                options.SecretId,
                options.SecretKey,
                options.SessionTokenExpireTime,
                options.SessionToken);
        }
        else
        {
            credentialProvider = new DefaultQCloudCredentialProvider(
                options.SecretId,
                options.SecretKey,
                options.CredentialDurationSeconds > 0 ? options.CredentialDurationSeconds : DefaultCredentialDurationSeconds);
        }

        cosXml = new CosXmlServer(config, credentialProvider);
    }

    /// <summary>
    /// Each static helper calls this, so every download or upload builds a fresh client from the
    /// preset options.
    /// </summary>
    public static TencentCosClient CreateRalveNoClient()
    {
        return new TencentCosClient(TencentCosOptions.CreateRalveNoOptions());
    }

    /// <summary>
    /// The local file is checked first, so a missing file fails here as FileNotFoundException
    /// before any request is built; the object key gets the root prefix and the progress callback
    /// receives completed and total byte counts.
    /// </summary>
    public PutObjectResult UploadFile(string localFilePath, string cosObjectKey, Action<long, long> progressCallback = null)
    {
        if (string.IsNullOrWhiteSpace(localFilePath))
        {
            throw new ArgumentException("Local file path cannot be empty.", nameof(localFilePath));
        }

        if (!File.Exists(localFilePath))
        {
            throw new FileNotFoundException("Local file does not exist.", localFilePath);
        }

        var request = new PutObjectRequest(bucket, NormalizeObjectKey(cosObjectKey), localFilePath);
        if (progressCallback != null)
        {
            request.SetCosProgressCallback(delegate (long completed, long total)
            {
                progressCallback(completed, total);
            });
        }

        return cosXml.PutObject(request);
    }

    /// <summary>
    /// The SDK request takes a directory and a file name separately, so the destination path is
    /// split here. Missing parent directories are created first. A bare file name with no directory
    /// goes to the current working directory. The method returns true whenever GetObject returns
    /// without throwing.
    /// </summary>
    public bool DownloadFile(string cosObjectKey, string localFilePath, Action<long, long> progressCallback = null)
    {
        if (string.IsNullOrWhiteSpace(localFilePath))
        {
            throw new ArgumentException("Local destination path cannot be empty.", nameof(localFilePath));
        }

        string directory = Path.GetDirectoryName(localFilePath);
        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string localDir = directory;
        if (string.IsNullOrWhiteSpace(localDir))
        {
            localDir = Directory.GetCurrentDirectory();
        }

        string fileName = Path.GetFileName(localFilePath);
        // A path ending in a separator, such as "C:\tmp\", has an empty file name and is rejected
        // here, although its directory may already have been created above.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("Local destination path must include a file name.", nameof(localFilePath));
        }

        var request = new GetObjectRequest(bucket, NormalizeObjectKey(cosObjectKey), localDir, fileName);
        if (progressCallback != null)
        {
            request.SetCosProgressCallback(delegate (long completed, long total)
            {
                progressCallback(completed, total);
            });
        }

        cosXml.GetObject(request);
        return true;
    }

    /// <summary>
    /// Sends a HEAD request for the prefixed key. Any exception, not only a missing object, is
    /// reported as false.
    /// </summary>
    public bool FileExists(string cosObjectKey)
    {
        try
        {
            var request = new HeadObjectRequest(bucket, NormalizeObjectKey(cosObjectKey));
            cosXml.HeadObject(request);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true whenever DeleteObject returns without throwing; failures reach the caller as
    /// exceptions.
    /// </summary>
    public bool DeleteFile(string cosObjectKey)
    {
        var request = new DeleteObjectRequest(bucket, NormalizeObjectKey(cosObjectKey));
        cosXml.DeleteObject(request);
        return true;
    }

    /// <summary>
    /// Backslashes become '/', all leading slashes are removed and the root is prepended. Example:
    /// root "temps" and key "\a\b.dwg" become "/a/b.dwg", then "a/b.dwg", then "temps/a/b.dwg". A
    /// blank key throws ArgumentException.
    /// </summary>
    private string NormalizeObjectKey(string cosObjectKey)
    {
        if (string.IsNullOrWhiteSpace(cosObjectKey))
        {
            throw new ArgumentException("COS object key cannot be empty.", nameof(cosObjectKey));
        }

        string text = cosObjectKey.Replace('\\', '/').TrimStart(new char[1]
        {
            '/'
        });
        if (!string.IsNullOrEmpty(rootPath))
        {
            return rootPath + "/" + text;
        }

        return text;
    }


    /// <summary>
    /// A separator is appended to the base, so "/tmp" does not match "/tmp2/x", and the length
    /// check rejects the directory itself. Both paths are resolved first, so "/tmp/../etc/x"
    /// becomes "/etc/x" and fails. The comparison ignores case.
    /// </summary>
    private static bool IsInsideDirectory(string directory, string path)
    {
        string basePath = Path.GetFullPath(directory);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            basePath += Path.DirectorySeparatorChar;
        }

        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
            && fullPath.Length > basePath.Length;
    }

    /// <summary>
    /// Example: "\temps\" becomes "temps". A null or blank value gives an empty string, which means
    /// keys get no prefix.
    /// </summary>
    private static string NormalizeRootPath(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Replace('\\', '/').Trim(new char[1]
            {
                '/'
            });
        }

        return string.Empty;
    }


    /// <summary>
    /// Returns null instead of throwing when the key, directory or file name is blank. It also
    /// returns null when the file name leads outside the directory, as "..\x" does. The directory
    /// is created before the file name is checked. On success it records the key, the path and the
    /// file's write time, and the upload step compares against these. Exceptions from DownloadFile
    /// propagate.
    /// </summary>
    public static string DownloadTencentCosFileToLocal(string cosObjectKey, string localDirectory, string fileName)
    {
        if (string.IsNullOrWhiteSpace(cosObjectKey))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(localDirectory))
        {
            return null;
        }

        Directory.CreateDirectory(localDirectory);

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        string localFilePath = Path.Combine(localDirectory, fileName);
        if (!IsInsideDirectory(localDirectory, localFilePath))
        {
            return null;
        }

        TencentCosClient tencentCosClient = CreateRalveNoClient();
        if (tencentCosClient.DownloadFile(cosObjectKey, localFilePath))
        {
            FileKey = cosObjectKey;
            LocalFilePath = localFilePath;
            LastWriteTime = File.GetLastWriteTime(localFilePath);
            return localFilePath;
        }

        return null;


    }

    public static string DownloadOpCaldeVikStartupFileToLocal(string startupFilePath)
    {
        if (string.IsNullOrWhiteSpace(startupFilePath))
        {
            throw new ArgumentException("OpCaldeVik startup argument cannot be empty.", nameof(startupFilePath));
        }

        if (!startupFilePath.StartsWith(OpCaldeVikScheme, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Invalid OpCaldeVik startup argument: " + startupFilePath, nameof(startupFilePath));
        }

        string payload = startupFilePath.Substring(OpCaldeVikScheme.Length).Trim();
        int separatorIndex = payload.IndexOf('-');
        if (separatorIndex <= 0 || separatorIndex == payload.Length - 1)
        {
            throw new ArgumentException("Invalid OpCaldeVik startup argument: " + startupFilePath, nameof(startupFilePath));
        }

        string id = payload.Substring(0, separatorIndex);
        string startupModelId = payload.Substring(separatorIndex + 1).TrimEnd('/');
        string apiSite = DefaultOpCaldeVikApiSite;
        string downloadOssPath = DefaultDownloadOssPath;
        string uploadToForgePath = DefaultUploadToForgePath;
        string localDirectory = Path.GetTempPath();
        // The config file is read from the application's base directory. Each key overrides its
        // default only with a non-blank string. If parsing fails, or GetString meets a non-string
        // value, all values already read are reset to their defaults.
        string configPath = Path.Combine(AppContext.BaseDirectory, "OpCaldeVikConfig.json");
        if (File.Exists(configPath))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(configPath));
                if (document.RootElement.TryGetProperty("ApiSite", out JsonElement apiSiteElement))
                {
                    string value = apiSiteElement.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        apiSite = value;
                    }
                }

                if (document.RootElement.TryGetProperty("DownloadOssPath", out JsonElement downloadOssPathElement))
                {
                    string value = downloadOssPathElement.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        downloadOssPath = value;
                    }
                }

                if (document.RootElement.TryGetProperty("UploadToForgePath", out JsonElement uploadToForgePathElement))
                {
                    string value = uploadToForgePathElement.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        uploadToForgePath = value;
                    }
                }


            }
            catch
            {
                apiSite = DefaultOpCaldeVikApiSite;
                downloadOssPath = DefaultDownloadOssPath;
                uploadToForgePath = DefaultUploadToForgePath;
                localDirectory = Path.GetTempPath();
            }
        }

        if (!downloadOssPath.StartsWith("/", StringComparison.Ordinal))
        {
            downloadOssPath = "/" + downloadOssPath;
        }

        if (!uploadToForgePath.StartsWith("/", StringComparison.Ordinal))
        {
            uploadToForgePath = "/" + uploadToForgePath;
        }

        // Each failure throws: no result, a failed call (using the result's own exception when it
        // has one), no data, or a blank "key" or "fileName" in the data.
        ApiCall apiCall = new ApiCall(apiSite);
        CallResult resFile = apiCall.Get(downloadOssPath + "?id=" + id, null);
        if (resFile == null)
        {
            throw new InvalidOperationException("Download OSS API returned no result for file id: " + id);
        }

        if (!resFile.IsSucc)
        {
            throw resFile.GetException() ?? new InvalidOperationException("Download OSS API failed for file id: " + id);
        }

        if (resFile.Data == null)
        {
            throw new InvalidOperationException("Download OSS API returned no data for file id: " + id);
        }

        string cosObjectKey = JsonExt.Get<string>(resFile.Data, "key");
        if (string.IsNullOrWhiteSpace(cosObjectKey))
        {
            throw new InvalidOperationException("Download OSS API returned an empty COS key for file id: " + id);
        }

        string remoteFileName = JsonExt.Get<string>(resFile.Data, "fileName");
        if (string.IsNullOrWhiteSpace(remoteFileName))
        {
            throw new InvalidOperationException("Download OSS API returned an empty file name for file id: " + id);
        }

        // These are set after the lookup succeeds but before the COS download, so they already
        // hold the new values if the download then fails.
        ApiSite = apiSite;
        UploadToForgePath = uploadToForgePath;
        ModelId = startupModelId;

        // The file is saved in the temp directory under the remote file name; a null from the
        // helper is turned into an exception.
        string localFilePath = DownloadTencentCosFileToLocal(cosObjectKey, localDirectory, remoteFileName);
        if (string.IsNullOrWhiteSpace(localFilePath))
        {
            throw new InvalidOperationException("Download COS file failed. key: " + cosObjectKey + ", fileName: " + remoteFileName);
        }

        return localFilePath;
    }

    /// <summary>
    /// Returns without doing anything if the path is blank or missing, if nothing has been
    /// downloaded, if the path is not the recorded one or if the key is blank. Paths are compared
    /// after resolving to full paths and ignoring case.
    /// </summary>
    public static void UploadSavedFileToTencentCos(string localFilePath)
    {
        if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(LocalFilePath))
        {
            return;
        }

        string leftPath = Path.GetFullPath(localFilePath);
        string rightPath = Path.GetFullPath(LocalFilePath);
        if (!string.Equals(leftPath, rightPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string cosObjectKey = FileKey;
        if (string.IsNullOrWhiteSpace(cosObjectKey))
        {
            return;
        }

        DateTime currentWriteTime = File.GetLastWriteTime(localFilePath);
        // A change is detected only when the write time is strictly later than the recorded one.
        // An unchanged file is not uploaded, but the notification below is still sent with
        // change=false.
        bool fileChanged = currentWriteTime > LastWriteTime;
        if (fileChanged)
        {
            TencentCosClient tencentCosClient = CreateRalveNoClient();
            tencentCosClient.UploadFile(localFilePath, cosObjectKey);
            // The new write time is stored, so a later call with no further edits reports no
            // change.
            LastWriteTime = currentWriteTime;
        }

        string uploadToForgePath = UploadToForgePath;
        if (string.IsNullOrWhiteSpace(uploadToForgePath))
        {
            uploadToForgePath = DefaultUploadToForgePath;
        }

        if (!uploadToForgePath.StartsWith("/", StringComparison.Ordinal))
        {
            uploadToForgePath = "/" + uploadToForgePath;
        }

        // Sends a GET with the key, the model id and the change flag written as lowercase "true"
        // or "false".
        ApiCall apiCall = new ApiCall(string.IsNullOrWhiteSpace(ApiSite) ? "https://cloud.example:8034" : ApiSite);
        CallResult resFile = apiCall.Get(uploadToForgePath + "?key=" + cosObjectKey+"&modelId="+ModelId + 
            "&change=" + fileChanged.ToString().ToLowerInvariant(), null);

        // The local copy is removed after the notification; an exception from the upload or the
        // call skips this. LocalFilePath and FileKey keep their values afterwards.
        File.Delete(localFilePath);

    }



}
