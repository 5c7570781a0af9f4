/*
 * Manages chunked file transfers between clients and Aliyun OSS. It keeps one FileOSSTransferTask
 * per transfer in a process-wide concurrent table keyed by transfer id. An upload runs Create,
 * then UploadBlockOss for each block, then UploadBlockOssComplete, then Complete. Create starts an
 * OSS multipart upload and uses its upload ID as the transfer id; each block goes up as part
 * blockIndex+1, read from a local file, and the collected part ETags finish the upload before
 * Complete records the file through the API. A download runs Create, then DownloadBlockOss for
 * each block as a byte range, then Complete or Cancel. OSS settings come from InitAliyunOSS or are
 * fetched on demand, and every OSS call builds its own OssClient from them.
 */
using Aliyun.OSS;
using AcsModel.System;
using AlbeDor.WebDtos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Timers;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// The OSS settings are per instance, but the task table, the extension cache and the timer are
    /// static. So all instances see the same tasks, while each one resolves its own OSS settings.
    /// </summary>
    public class FileOSSTransferController
    {
        /// <summary>
        /// Shared by all instances; each constructor replaces it with a new timer whose Elapsed
        /// handler is the idle sweep.
        /// </summary>
        private static System.Timers.Timer clearTimer;
        /// <summary>
        /// Stays null until SetOssConfig reads the account's isUploadByOss setting. InitAliyunOSS
        /// sets it to true, which skips that read.
        /// </summary>
        private bool? isOss = null;
        /// <summary>
        /// Comma-separated list of allowed extensions, cached by CheckFileExtension after its first
        /// config read. It is public and static, so assigning it from outside changes the check for
        /// every instance.
        /// </summary>
        public static string allowedExtensionStr = "";
        /// <summary>
        /// Live transfers keyed by task Id, which for uploads is the OSS upload ID. Entries leave
        /// only through Complete, Cancel or the idle sweep.
        /// </summary>
        private static ConcurrentDictionary<string, FileOSSTransferTask> Tasks = new ConcurrentDictionary<string, FileOSSTransferTask>();

        // OSS配置变量
        private string ossRoot = string.Empty;
        /// <summary>
        /// Each setting is set by InitAliyunOSS or, while still empty, filled by SetOssConfig. A
        /// value already present is never replaced by fetched data.
        /// </summary>
        private string accessKeyId = string.Empty;
        private string accessKeySecret = string.Empty;
        private string bucket = string.Empty;
        private string ossEndpoint = string.Empty;

        /// <summary>
        /// Used to read account settings, to fetch OSS settings and to save finished uploads.
        /// </summary>
        ApiCall apiCall;
        public FileOSSTransferController(ApiCall apiCall)
        {
            // Fires every 5000 ms once enabled; it starts disabled.
            clearTimer = new System.Timers.Timer { Interval = 5000 };
            clearTimer.Elapsed += ClearTimer_Elapsed;
            clearTimer.Enabled = false;

            this.apiCall = apiCall;

            // IdFactory.Get throws while ServerKey is empty, and Create calls it. So this
            // process-wide key is set here, before any id is made.
            IdFactory.ServerKey = "SJ";
        }

        /// <summary>
        /// 通过外部参数初始化阿里云OSS客户端
        /// </summary>
        /// <param name="region">地域（已弃用，保留参数兼容性）</param>
        /// <param name="endpoint">OSS服务端点，如: oss-cn-beijing.aliyuncs.com</param>
        /// <param name="accessKeyId">AccessKey ID</param>
        /// <param name="accessKeySecret">AccessKey Secret</param>
        /// <param name="bucketName">存储桶名称，如: example-bucket</param>
        /// <param name="ossRoot">OSS文件根目录</param>
        public void InitAliyunOSS(string region, string endpoint, string accessKeyId, string accessKeySecret, string bucketName, string ossRoot = "")
        {
            // The region argument is neither stored nor used. With all four required values set,
            // EnsureOssConfigured finds the settings complete and fetches nothing.
            this.ossRoot = ossRoot;
            this.accessKeyId = accessKeyId;
            this.accessKeySecret = accessKeySecret;
            this.bucket = bucketName;
            this.ossEndpoint = endpoint;

            // Marking OSS as on here keeps SetOssConfig from reading the isUploadByOss account
            // setting.
            this.isOss = true;
        }

        /// <summary>
        /// 使用默认配置初始化阿里云OSS
        /// </summary>
        public void InitDefaultAliyunOSS()
        {
            // Same as the overload with an empty root, so object names start at the storePath.
            InitDefaultAliyunOSS("");
        }

        /// <summary>
        /// 使用默认配置初始化阿里云OSS 指定ossRoot
        /// </summary>
        /// <param name="ossRoot"></param>
        public void InitDefaultAliyunOSS(string ossRoot)
        {
            // Fixed settings handed to InitAliyunOSS; the caller's ossRoot passes through
            // unchanged.
            string defaultEndpoint = "oss-cn-hangzhou.aliyuncs.com";
            string defaultAccessKeyId = "<ACCESS_KEY_ID>";
            string defaultAccessKeySecret = "<ACCESS_KEY_SECRET>";
            string defaultBucket = "example-bucket";

            InitAliyunOSS("cn-hangzhou", defaultEndpoint, defaultAccessKeyId, defaultAccessKeySecret, defaultBucket, ossRoot);
        }

        /// <summary>
        /// 使用默认配置初始化阿里云OSS
        /// </summary>
        public void InitralvenoOSS()
        {
            // Works like InitDefaultAliyunOSS, but with its own fixed settings and the root set to
            // "temps".
            string defaultEndpoint = "oss-cn-nanjing.aliyuncs.com";
            string defaultAccessKeyId = "<ACCESS_KEY_ID>";
            string defaultAccessKeySecret = "<ACCESS_KEY_SECRET>";
            string defaultBucket = "<BUCKET_NAME>";
            string ossRoot = "temps";
            InitAliyunOSS("ap-nanjing", defaultEndpoint, defaultAccessKeyId, defaultAccessKeySecret, defaultBucket, ossRoot);
        }

        /// <summary>
        /// Idle sweep: collects tasks whose LastActiveTime is more than 30 seconds old, then
        /// removes and closes them. Collecting first keeps removal out of the enumeration. Only
        /// entries this call actually removes are closed, so a task that Complete or Cancel removes
        /// at the same time is not handled twice.
        /// </summary>
        private static void ClearTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            List<KeyValuePair<string, FileOSSTransferTask>> allOvertimeTasks = new List<KeyValuePair<string, FileOSSTransferTask>>();

            foreach (var item in Tasks)
            {
                // The test is strictly greater than, so a task last active 31 s ago is swept and
                // one active exactly 30 s ago is kept.
                if ((DateTime.Now - item.Value.LastActiveTime).TotalSeconds > 30)
                {
                    allOvertimeTasks.Add(item);
                }
            }

            foreach (var item in allOvertimeTasks)
            {
                FileOSSTransferTask task;
                if (Tasks.TryRemove(item.Key, out task))
                {
                    item.Value.Close();
                }
            }
        }

        /// <summary>
        /// Returns whether an extension may be uploaded. With an empty cache it reads the
        /// FileAllowedExtensions account setting and caches the value. If that setting comes back
        /// null, every extension is allowed and nothing is cached, so the next call reads the
        /// setting again.
        /// </summary>
        private bool CheckFileExtension(string extension)
        {
            if (allowedExtensionStr.IsEmpty())
            {
                var cconfig = apiCall.Get("/api/modelmanage/GetSysAccountConfig", new { @config = "FileAllowedExtensions", @companyId = Acs.CurAcsSvrInfo.CompanyId }).Data.ToObject<AccountConfig>();
                if (cconfig != null)
                {
                    // Entries are compared exactly as stored, without trimming or lowering. They
                    // are matched against the lowered extension, which Path.GetExtension returns
                    // with its leading dot, so "Report.PDF" gives ".pdf". A name with no extension
                    // gives an empty string, which never matches because empty entries are
                    // dropped.
                    var allowedExtensions = cconfig.value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // An empty configured value leaves the cache empty. Every call then reads the
                    // setting again and, with no entries, rejects every extension.
                    allowedExtensionStr = cconfig.value;
                    if(!allowedExtensions.Contains(extension.ToLower()))
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Uses the cached list with the same exact, dot-included comparison.
                var allowedExtensions = allowedExtensionStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (!allowedExtensions.Contains(extension.ToLower()))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 创建传输任务
        /// </summary>
        /// <param name="type">传输类型</param>
        /// <param name="TransferId">传输Id</param>
        /// <param name="fileStore">待传输的文件信息</param>
        /// <param name="transferredCount">已传输文件数</param>
        public CallResult Create(FileTransferType type, string TransferId, FileStore fileStore, int transferredCount)
        {
            try
            {
                // Uploads ignore the TransferId passed in. The server sets the creator, a new
                // FileStore id and ext, checks the extension, then opens the OSS multipart upload,
                // and only then registers the task.
                if (type == FileTransferType.Upload)
                {
                    fileStore.creatorId = Acs.CurAcsSvrInfo.UserId; fileStore.creatorName = Acs.CurAcsSvrInfo.UserName;
                    // Needs the IdFactory.ServerKey set in the constructor. BuildObjectName later
                    // uses this id as the object's file name.
                    fileStore.id = IdFactory.Get<AcsModel.System.FileStore>();
                    string extension = System.IO.Path.GetExtension(fileStore.fileName);
                    fileStore.ext = extension;

                    if (!CheckFileExtension(extension))//检查文件格式
                    {
                        return CallResult.Failure("该文件格式不允许上传");
                    }

                    // A new upload always starts from zero, whatever count the caller sent.
                    transferredCount = 0;

                    // Builds the object name root/storePath/id+ext and asks OSS for an upload ID.
                    // Missing settings or OSS errors throw and end in the catch below.
                    var uploadId = InitMultipartUpload(fileStore);

                    if (string.IsNullOrEmpty(uploadId))
                    {
                        return CallResult.Failure("OSS上传初始化失败");
                    }

                    // The task takes the upload ID as its Id, so later calls pass the transfer id
                    // straight to OSS as the upload ID.
                    var task = new FileOSSTransferTask(type, fileStore, transferredCount, uploadId);
                    Tasks.GetOrAdd(task.Id, task);
                    return CallResult.Succ("transferId", task.Id).SetData("transferredCount", transferredCount);
                }

                // Other transfer types reuse a registered transfer id. The null test must come
                // before ContainsKey, which throws on a null key. A null, Guid.Empty or unknown id
                // falls through to a new task.
                if (TransferId != Guid.Empty.ToString() && TransferId != null && Tasks.ContainsKey(TransferId))
                {
                    return CallResult.Succ("transferId", TransferId).SetData("fileStore", fileStore);
                }

                // The new task gets a Guid written as 32 hex digits as its id. The caller's
                // transferredCount becomes its starting TransferedSize.
                var task2 = new FileOSSTransferTask(type, fileStore, transferredCount);
                Tasks.GetOrAdd(task2.Id, task2);
                return CallResult.Succ("transferId", task2.Id).SetData("fileStore", fileStore);
            }
            catch (Exception e)
            {
                // Every failure, including missing OSS settings and OSS errors, is returned as an
                // exception result instead of being thrown.
                return CallResult.Exception(e);
            }
        }
        /// <summary>
        /// 传输完成
        /// </summary>
        /// <param name="transferId">传输Id</param>
        public CallResult Complete(string transferId)
        {
            try
            {
                FileOSSTransferTask task;
                // The task is closed and removed before the save, so the transfer id is gone even
                // if saving then fails. UploadBlockOssComplete looks the task up in this same
                // table, so it has to run before Complete.
                if (Tasks.TryGetValue(transferId, out task))
                {
                    task.Close();

                    FileOSSTransferTask task2;
                    Tasks.TryRemove(transferId, out task2);

                    if (task.Type == FileTransferType.Upload)
                    {
                        // Returns the server's FileStore if the save call succeeds, and the
                        // locally held one otherwise. The multipart upload itself is finished by
                        // UploadBlockOssComplete, not here.
                        var fileStore = SaveUploadFile(task);

                        return CallResult.Succ("fileStore", fileStore);
                    }

                    return CallResult.Succ();
                }
                else
                {
                    return CallResult.Failure("not exist");
                }
            }
            catch (Exception e)
            {
                return CallResult.Exception(e);
            }

        }

        /// <summary>
        /// 传输取消
        /// </summary>
        /// <param name="transferId">传输Id</param>
        public CallResult Cancel(string transferId)
        {
            try
            {
                FileOSSTransferTask task;
                if (Tasks.TryGetValue(transferId, out task))
                {
                    // Closing releases any open download stream before the entry is removed.
                    task.Close();

                    FileOSSTransferTask task2;

                    Tasks.TryRemove(transferId, out task2);

                    return CallResult.Succ();
                }
                else
                {
                    // Unlike Complete, an unknown id counts as success here, so cancelling twice
                    // does not fail.
                    return CallResult.Succ().SetInfo("not exist");
                }
            }
            catch (Exception e)
            {
                return CallResult.Exception(e);
            }
        }

        /// <summary>
        /// 上传文件块
        /// </summary>
        /// <param name="transferId">传输Id</param>
        /// <param name="blockIndex">文件块索引</param>
        /// <param name="data">文件块数据</param>
        public CallResult UploadBlockOss(string transferId, int blockIndex, long fileSize, FileInfo fileInfo, byte[] data)
        {
            try
            {
                FileOSSTransferTask task;
                if (Tasks.TryGetValue(transferId, out task))
                {
                    // WriteOss records the block, stamps activity, and returns the byte offset
                    // blockIndex × BlockSize, its own object name and BlockSize as the part size.
                    var result = task.WriteOss(blockIndex, ossRoot);
                    long offset = result.Item1;
                    var objectName = result.Item2;
                    var partSize = result.Item3;

                    // The part is read from the local file that fileInfo names, not from the data
                    // argument. It goes to the object name BuildObjectName forms, with transferId
                    // as the upload ID. Example: blockIndex 0 reads from offset 0 and is sent as
                    // part 1.
                    string eTag = UploadPartFromFile(task.TransferFile, transferId, blockIndex + 1, fileInfo.FullName, offset, partSize);//块索引从1起始


                    // This adds the full BlockSize even for a shorter final block, so
                    // TransferedSize can end up larger than the file.
                    task.SetTransferedSize(partSize);

                    // The partETag carries the four fields UploadBlockOssComplete parses back. The
                    // client must keep one for each block and send them all together at the end.
                    return CallResult.Succ(partSize.ToString())
                         .SetData("partETag", new JObject { ["PartNumber"] = blockIndex + 1, ["ETag"] = eTag, ["Crc64"] = string.Empty, ["Length"] = partSize })
                          .SetData("objectName", objectName);
                }
                else
                {
                    return CallResult.Failure("notexist");
                }
            }
            catch (Exception e)
            {
                return CallResult.Exception(e);
            }
        }

        /// <summary>
        /// Finishes the multipart upload from the part list the client collected. The task must
        /// still be registered, so this runs before Complete.
        /// </summary>
        public CallResult UploadBlockOssComplete(string transferId, JArray eTagJArray, string objectName)
        {
            try
            {
                FileOSSTransferTask task;
                if (Tasks.TryGetValue(transferId, out task))
                {
                    List<PartETag> partETags = new List<PartETag>();
                    foreach (var item in eTagJArray)
                    {
                        // Each item needs PartNumber, ETag, Crc64 and Length. A missing key or a
                        // value that is not a number makes parsing throw, and the catch returns
                        // that as an exception result. Parts go to OSS in array order.
                        PartETag eTag = new PartETag(int.Parse(item["PartNumber"].ToString()),
                        item["ETag"].ToString(), item["Crc64"].ToString(), long.Parse(item["Length"].ToString()));
                        partETags.Add(eTag);
                    }

                    // transferId serves as the upload ID; only an HTTP 200 answer counts as
                    // success.
                    if (CompleteMultipartUpload(task.TransferFile, transferId, partETags))
                    {
                        return CallResult.Succ();
                    }
                    else
                    {
                        return CallResult.Failure("上传失败");
                    }
                }
                else
                {
                    return CallResult.Failure("任务不存在");
                }
            }
            catch (Exception e)
            {
                return CallResult.Exception(e);
            }
        }

        /// <summary>
        /// 下载文件块
        /// </summary>
        /// <param name="transferId">传输Id</param>
        /// <param name="blockIndex">文件块索引</param>
        public CallResult DownloadBlockOss(string transferId, int blockIndex)
        {
            try
            {
                FileOSSTransferTask task;
                if (Tasks.TryGetValue(transferId, out task))
                {
                    try
                    {
                        // On first use, Read opens a stream of the whole object and checks its
                        // length against the stored size. It then fetches this block as a byte
                        // range.
                        byte[] data = task.Read(blockIndex, apiCall);
                        return CallResult.Succ().SetBinData(data);
                    }
                    catch (Exception e)
                    {
                        return CallResult.Exception(e);
                    }
                }
                else
                {
                    // An unknown id comes back as an exception result with this marker message,
                    // where the upload calls return a plain failure.
                    return CallResult.Exception(new Exception("$err$notexist"));
                }
            }
            catch (Exception e)
            {
                return CallResult.Exception(e);
            }
        }

        /// <summary>
        /// Fills in missing OSS settings. It runs only from EnsureOssConfigured, and only when one
        /// of the four required settings is empty, so an empty ossRoot on its own never triggers a
        /// fetch.
        /// </summary>
        private void SetOssConfig(ApiCall apiCall)
        {
            // isUploadByOss is read once per instance. A failed call, or a value that
            // bool.TryParse rejects, leaves it false.
            if (isOss == null)
            {
                CallResult callResult = apiCall.Get("/api/modelmanage/GetSysAccountConfig",
                new { @config = "isUploadByOss", @companyId = Acs.CurAcsSvrInfo.CompanyId });

                isOss = false;
                if (callResult.IsSucc)
                {
                    var config = callResult.Data.ToObject<AccountConfig>();
                    if (config != null && bool.TryParse(config.value, out bool value))
                    {
                        isOss = value;
                    }
                }
            }

            JObject jobject = new JObject();
            // A single request fetches all the settings; its value field holds JSON text, which is
            // parsed into an object.
            if (ossRoot.IsEmpty() || accessKeyId.IsEmpty() || accessKeySecret.IsEmpty()
                || bucket.IsEmpty() || ossEndpoint.IsEmpty())
            {
                CallResult callResult = apiCall.Get("/api/ossfile/GetOssClientInfo", new { @companyId = Acs.CurAcsSvrInfo.CompanyId });
                if (callResult.IsSucc)
                {
                    jobject = JsonConvert.DeserializeObject<JObject>(callResult.Data.String("value"));
                }
            }

            // Only empty fields take the fetched values, so anything set through InitAliyunOSS is
            // kept.
            if (ossRoot.IsEmpty())
            {
                ossRoot = jobject.String("OssRoot");
            }

            if (accessKeyId.IsEmpty())
            {
                accessKeyId = jobject.String("AccessKeyId");
            }

            if (accessKeySecret.IsEmpty())
            {
                accessKeySecret = jobject.String("AccessKeySecret");
            }

            if (bucket.IsEmpty())
            {
                bucket = jobject.String("Bucket");
            }

            if (ossEndpoint.IsEmpty())
            {
                ossEndpoint = jobject.String("OssEndpoint");
            }
        }

        /// <summary>
        /// Posts the finished upload's FileStore to the API and returns the server's version of it.
        /// If the call fails, the task's own FileStore comes back unchanged.
        /// </summary>
        private FileStore SaveUploadFile(FileOSSTransferTask task)
        {
            var TransferFile = task.TransferFile;
            var callResult = apiCall.Post("/api/upload/SaveUploadFile", null, new { file = TransferFile });

            if (callResult.IsSucc)
            {
                TransferFile = JsonConvert.DeserializeObject<FileStore>(callResult.Data.ToString());
            }

            return TransferFile;
        }

        /// <summary>
        /// Returns null for an unknown id. Both positions at 0 fetch the whole object; otherwise
        /// GetFileStream requests the inclusive byte range from begin to end.
        /// </summary>
        public Stream GetDownloadStreamByOss(string transferId, int beginPosition = 0, int endPosition = 0)
        {

            FileOSSTransferTask task;
            if (Tasks.TryGetValue(transferId, out task))
            {
                return GetFileStream(task.TransferFile, beginPosition, endPosition);
            }
            return null;
        }
        #region OSS功能方法

        /// <summary>
        /// 检查OSS配置是否有效
        /// </summary>
        public bool IsOssConfigured()
        {
            // ossRoot is not required; with an empty root, object names are built from storePath
            // alone.
            return !string.IsNullOrEmpty(accessKeyId) && 
                   !string.IsNullOrEmpty(accessKeySecret) && 
                   !string.IsNullOrEmpty(bucket) &&
                   !string.IsNullOrEmpty(ossEndpoint);
        }

        /// <summary>
        /// 确保OSS配置已初始化
        /// </summary>
        private void EnsureOssConfigured()
        {
            // Every OSS method calls this first. The second check turns settings that are still
            // missing after the fetch into an InvalidOperationException.
            if (!IsOssConfigured())
            {
                SetOssConfig(apiCall);
            }
            if (!IsOssConfigured())
            {
                throw new InvalidOperationException("OSS配置未初始化，请先调用InitAliyunOSS或InitDefaultAliyunOSS方法进行初始化");
            }
        }

        #region 文件上传下载基础方法

        /// <summary>
        /// 上传文件到OSS（文件路径）
        /// </summary>
        /// <param name="localFilePath">本地文件路径</param>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <param name="progressCallback">进度回调函数</param>
        /// <returns>上传是否成功</returns>
        public bool UploadFile(string localFilePath, string ossObjectPath, Action<long, long> progressCallback = null)
        {
            EnsureOssConfigured();

            // A new client is built from the current settings on every call; no client is kept
            // between calls.
            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);
            try
            {
                // FileMode.Open throws for a missing file. Any failure is rethrown wrapped, with
                // the original as the inner exception.
                using (var fileStream = File.Open(localFilePath, FileMode.Open))
                {
                    // 标准化OSS路径
                    string normalizedPath = NormalizeOssPath(ossObjectPath);
                    var putObjectRequest = new PutObjectRequest(bucket, normalizedPath, fileStream);

                    if (progressCallback != null)
                    {
                        // Passes the transferred and total byte counts from each SDK progress
                        // event to the callback.
                        putObjectRequest.StreamTransferProgress += (sender, args) =>
                        {
                            progressCallback(args.TransferredBytes, args.TotalBytes);
                        };
                    }

                    var result = ossClient.PutObject(putObjectRequest);
                    // Only HTTP 200 counts as success; any other status returns false instead of
                    // throwing.
                    return result.HttpStatusCode == System.Net.HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"OSS上传失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 上传文件到OSS（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <param name="sourceFileName">源文件路径</param>
        /// <param name="progressCallback">进度回调函数</param>
        /// <returns>上传是否成功</returns>
        public bool UploadFile(FileStore fileStore, string sourceFileName, Action<long, long> progressCallback = null)
        {
            // The object name is root/storePath/id+ext, as BuildObjectName forms it.
            string ossObjectPath = BuildObjectName(fileStore);
            return UploadFile(sourceFileName, ossObjectPath, progressCallback);
        }
        /// <summary>
        /// 从OSS下载文件到本地文件
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <param name="localFilePath">本地文件路径</param>
        /// <param name="progressCallback">进度回调函数</param>
        /// <returns>下载是否成功</returns>
        public bool DownloadFile(string ossObjectPath, string localFilePath, Action<long, long> progressCallback = null)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);
            try
            {
                // 标准化OSS路径
                string normalizedPath = NormalizeOssPath(ossObjectPath);

                // 确保本地目录存在
                string localDir = System.IO.Path.GetDirectoryName(localFilePath);
                // Missing parent folders are created. A bare file name has no directory part, so
                // it is written relative to the working directory.
                if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }

                var getObjectRequest = new GetObjectRequest(bucket, normalizedPath);
                var ossObject = ossClient.GetObject(getObjectRequest);

                using (var stream = ossObject.Content)
                using (var fileStream = new FileStream(localFilePath, FileMode.Create))
                {
                    // Copies in 8 KiB reads; the target opened with FileMode.Create replaces any
                    // existing file.
                    var buffer = new byte[8192];
                    int bytesRead;
                    long totalBytesRead = 0;
                    long totalLength = ossObject.ContentLength;

                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStream.Write(buffer, 0, bytesRead);
                        totalBytesRead += bytesRead;

                        // 调用进度回调
                        if (progressCallback != null)
                        {
                            // Reports after each chunk. The total is the object's ContentLength,
                            // so the two values are equal once the whole body has arrived.
                            progressCallback(totalBytesRead, totalLength);
                        }
                    }
                }
                // Success always returns true and every failure throws wrapped, so this overload
                // never returns false.
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception($"OSS下载失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 从OSS下载文件到本地路径（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <param name="destinationPath">本地目标路径</param>
        /// <param name="progressCallback">进度回调函数</param>
        /// <returns>下载是否成功</returns>
        public bool DownloadFile(FileStore fileStore, string destinationPath, Action<long, long> progressCallback = null)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            return DownloadFile(ossObjectPath, destinationPath, progressCallback);
        }

        /// <summary>
        /// 标准化OSS路径 - 将反斜杠转换为正斜杠
        /// </summary>
        private string NormalizeOssPath(string path)
        {
            // Example: "\\temps\\a.png" becomes "temps/a.png". Stripping leading slashes makes
            // "/a" and "a" name the same object. A null path throws.
            return path.Replace("\\", "/").TrimStart('/');
        }

        /// <summary>
        /// 构建OSS对象名称
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <returns>OSS对象名称</returns>
        private string BuildObjectName(FileStore fileStore)
        {
            // The root is part of the name, so the settings must be in place first.
            EnsureOssConfigured();
            // Example: root "temps", storePath "docs\\img", id "F1" and ext ".png" give
            // "temps/docs/img/F1.png". ext is used exactly as stored, so it must carry its own
            // dot.
            return (CombineStorePath(ossRoot, fileStore.storePath) + "/" + fileStore.id + fileStore.ext).Replace("\\","/");
        }

        /// <summary>
        /// 将存储路径拼接到根目录下，存储路径始终按相对路径处理
        /// </summary>
        private static string CombineStorePath(string root, string storePath)
        {
            // storePath is always treated as relative: backslashes become slashes and leading
            // slashes are dropped, so "/a/b" and "a/b" land in the same place. A null storePath
            // counts as empty.
            string relative = (storePath ?? string.Empty).Replace("\\", "/").TrimStart('/');
            // Any ".." segment is rejected, so the path cannot climb above the root. "a/../b"
            // throws, while "a..b" passes as an ordinary name.
            if (Array.IndexOf(relative.Split('/'), "..") >= 0)
            {
                throw new ArgumentException("存储路径无效");
            }
            if (string.IsNullOrEmpty(root))
            {
                return relative;
            }
            // Example: root "temps/" with an empty storePath gives "temps"; with storePath "x" it
            // gives "temps/x".
            string normalizedRoot = root.Replace("\\", "/").TrimEnd('/');
            return relative.Length == 0 ? normalizedRoot : normalizedRoot + "/" + relative;
        }

        #endregion

        #region 分片上传方法

        /// <summary>
        /// 初始化分片上传
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <returns>上传ID</returns>
        public string InitMultipartUpload(string ossObjectPath)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);

            // 标准化OSS路径
            string normalizedPath = NormalizeOssPath(ossObjectPath);
            var initRequest = new InitiateMultipartUploadRequest(bucket, normalizedPath);
            // The returned UploadId names this upload in every later part, complete and abort
            // call. Create uses it as the transfer id.
            var result = ossClient.InitiateMultipartUpload(initRequest);
            return result.UploadId;
        }

        /// <summary>
        /// 初始化分片上传（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <returns>上传ID</returns>
        public string InitMultipartUpload(FileStore fileStore)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            return InitMultipartUpload(ossObjectPath);
        }

        /// <summary>
        /// 分片上传 - 上传单个分片
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <param name="uploadId">上传ID</param>
        /// <param name="partNumber">分片号</param>
        /// <param name="data">分片数据</param>
        /// <returns>分片ETag</returns>
        public string UploadPart(string ossObjectPath, string uploadId, int partNumber, byte[] data)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);

            // 标准化OSS路径
            string normalizedPath = NormalizeOssPath(ossObjectPath);

            // The whole array is sent as one part, and its length sets PartSize.
            using (var stream = new MemoryStream(data))
            {
                var uploadPartRequest = new UploadPartRequest(bucket, normalizedPath, uploadId)
                {
                    InputStream = stream,
                    PartSize = data.Length,
                    PartNumber = partNumber
                };

                var result = ossClient.UploadPart(uploadPartRequest);
                return result.ETag;
            }
        }

        /// <summary>
        /// 分片上传 - 上传单个分片（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <param name="uploadId">上传ID</param>
        /// <param name="partNumber">分片号</param>
        /// <param name="data">分片数据</param>
        /// <returns>分片ETag</returns>
        public string UploadPart(FileStore fileStore, string uploadId, int partNumber, byte[] data)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            return UploadPart(ossObjectPath, uploadId, partNumber, data);
        }

        /// <summary>
        /// 分片上传 - 从文件上传分片
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <param name="uploadId">上传ID</param>
        /// <param name="partNumber">分片号</param>
        /// <param name="localFilePath">本地文件路径</param>
        /// <param name="offset">文件偏移量</param>
        /// <param name="length">分片长度</param>
        /// <returns>分片ETag</returns>
        public string UploadPartFromFile(string ossObjectPath, string uploadId, int partNumber, string localFilePath, long offset, long length)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);

            // 标准化OSS路径
            string normalizedPath = NormalizeOssPath(ossObjectPath);

            // FileShare.ReadWrite lets the part be read while other handles still hold the file
            // open for writing.
            using (var fileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The stream is left positioned at the offset, and PartSize limits the read to
                // length bytes. For block 2, the offset is 2 × 256 KiB = 524288.
                fileStream.Seek(offset, SeekOrigin.Begin);

                var uploadPartRequest = new UploadPartRequest(bucket, normalizedPath, uploadId)
                {
                    InputStream = fileStream,
                    PartSize = length,
                    PartNumber = partNumber
                };

                var result = ossClient.UploadPart(uploadPartRequest);
                return result.ETag;
            }
        }

        /// <summary>
        /// 分片上传 - 从文件上传分片（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <param name="uploadId">上传ID</param>
        /// <param name="partNumber">分片号</param>
        /// <param name="filePath">本地文件路径</param>
        /// <param name="offset">文件偏移量</param>
        /// <param name="length">分片长度</param>
        /// <returns>分片ETag</returns>
        public string UploadPartFromFile(FileStore fileStore, string uploadId, int partNumber, string filePath, long offset, long length)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            return UploadPartFromFile(ossObjectPath, uploadId, partNumber, filePath, offset, length);
        }

        /// <summary>
        /// 完成分片上传
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <param name="uploadId">上传ID</param>
        /// <param name="partETags">分片ETag列表</param>
        /// <returns>上传是否成功</returns>
        public bool CompleteMultipartUpload(string ossObjectPath, string uploadId, List<PartETag> partETags)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);

            // 标准化OSS路径
            string normalizedPath = NormalizeOssPath(ossObjectPath);
            var completeRequest = new CompleteMultipartUploadRequest(bucket, normalizedPath, uploadId);

            // Parts are sent in the list's order; nothing here sorts them or removes duplicates.
            foreach (var partETag in partETags)
            {
                completeRequest.PartETags.Add(partETag);
            }

            var result = ossClient.CompleteMultipartUpload(completeRequest);
            // An HTTP 200 answer means OSS has joined the parts into the final object.
            return result.HttpStatusCode == System.Net.HttpStatusCode.OK;
        }

        /// <summary>
        /// 完成分片上传（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <param name="uploadId">上传ID</param>
        /// <param name="partETags">分片ETag列表</param>
        /// <returns>上传是否成功</returns>
        public bool CompleteMultipartUpload(FileStore fileStore, string uploadId, List<PartETag> partETags)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            return CompleteMultipartUpload(ossObjectPath, uploadId, partETags);
        }

        /// <summary>
        /// 中止分片上传
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <param name="uploadId">上传ID</param>
        public void AbortMultipartUpload(string ossObjectPath, string uploadId)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);

            // 标准化OSS路径
            string normalizedPath = NormalizeOssPath(ossObjectPath);
            var abortRequest = new AbortMultipartUploadRequest(bucket, normalizedPath, uploadId);
            // Ends the multipart upload without producing the object.
            ossClient.AbortMultipartUpload(abortRequest);
        }

        /// <summary>
        /// 中止分片上传（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <param name="uploadId">上传ID</param>
        public void AbortMultipartUpload(FileStore fileStore, string uploadId)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            AbortMultipartUpload(ossObjectPath, uploadId);
        }

        #endregion

        #region 文件流操作方法

        /// <summary>
        /// 从OSS获取文件流（支持断点续传）
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <param name="beginPosition">起始位置</param>
        /// <param name="endPosition">结束位置</param>
        /// <returns>文件流</returns>
        public Stream GetFileStream(string ossObjectPath, long beginPosition = 0, long endPosition = 0)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);

            // 标准化OSS路径
            string normalizedPath = NormalizeOssPath(ossObjectPath);
            var getObjectRequest = new GetObjectRequest(bucket, normalizedPath);

            // With both positions at 0 no range is set; this also happens for block 0 of a
            // one-byte file, where the whole object is that one byte. Otherwise the inclusive
            // range from begin to end is requested; Read asks for offset to offset+count−1.
            if (beginPosition > 0 || endPosition > 0)
            {
                getObjectRequest.SetRange(beginPosition, endPosition);
            }

            var ossObject = ossClient.GetObject(getObjectRequest);
            // The caller owns the returned stream and must dispose it to release the response.
            return ossObject.Content;
        }

        /// <summary>
        /// 从OSS获取文件流（支持断点续传，FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <param name="beginPosition">起始位置</param>
        /// <param name="endPosition">结束位置</param>
        /// <returns>文件流</returns>
        public Stream GetFileStream(FileStore fileStore, long beginPosition = 0, long endPosition = 0)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            return GetFileStream(ossObjectPath, beginPosition, endPosition);
        }

        /// <summary>
        /// 获取OSS文件大小
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <returns>文件大小</returns>
        public long GetFileSize(string ossObjectPath)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);

            // 标准化OSS路径
            string normalizedPath = NormalizeOssPath(ossObjectPath);
            var metaRequest = new GetObjectMetadataRequest(bucket, normalizedPath);
            var metadata = ossClient.GetObjectMetadata(metaRequest);
            // A missing object and any other error propagate from the metadata call.
            return metadata.ContentLength;
        }

        /// <summary>
        /// 获取OSS文件大小（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <returns>文件大小</returns>
        public long GetFileSize(FileStore fileStore)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            return GetFileSize(ossObjectPath);
        }

        /// <summary>
        /// 判断OSS文件是否存在
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <returns>文件是否存在</returns>
        public bool FileExists(string ossObjectPath)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);

            // 标准化OSS路径
            string normalizedPath = NormalizeOssPath(ossObjectPath);

            // Any failure of the metadata request yields false, not only a missing object.
            try
            {
                var metaRequest = new GetObjectMetadataRequest(bucket, normalizedPath);
                ossClient.GetObjectMetadata(metaRequest);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 判断OSS文件是否存在（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <returns>文件是否存在</returns>
        public bool FileExists(FileStore fileStore)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            return FileExists(ossObjectPath);
        }

        /// <summary>
        /// 删除OSS文件
        /// </summary>
        /// <param name="ossObjectPath">OSS对象路径</param>
        /// <returns>删除是否成功</returns>
        public bool DeleteFile(string ossObjectPath)
        {
            EnsureOssConfigured();

            var ossClient = new OssClient(ossEndpoint, accessKeyId, accessKeySecret);

            // 标准化OSS路径
            string normalizedPath = NormalizeOssPath(ossObjectPath);
            var deleteRequest = new DeleteObjectRequest(bucket, normalizedPath);
            ossClient.DeleteObject(deleteRequest);
            // Returns true whenever the delete call does not throw.
            return true;
        }

        /// <summary>
        /// 删除OSS文件（FileStore对象）
        /// </summary>
        /// <param name="fileStore">文件存储对象</param>
        /// <returns>删除是否成功</returns>
        public bool DeleteFile(FileStore fileStore)
        {
            string ossObjectPath = BuildObjectName(fileStore);
            return DeleteFile(ossObjectPath);
        }

        #endregion

        #endregion
    }
}
