/*
 * Moves one file between this machine and either a file server or an OSS multipart endpoint, in
 * 256 KiB blocks, with UseFileSvr choosing which API is used. Upload and Download each call Start
 * to open the stream and work out sizes. They then ask the server to create a transfer, which
 * returns a transfer id and a resume point. Next they loop over the remaining blocks through
 * UploadBlocks or DownloadBlocks, and finally cancel or complete the transfer, with End closing
 * the stream in a finally block. Stop and Recovery only flip a flag that the block loops check
 * after each block. Downloads keep a .log next to the .tmp target so that a later run can resume.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Contexts;
using System.Security.Policy;
using Newtonsoft.Json.Linq;
using RalnonoModel;
using AcsModel.System;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// 文件传输类
    /// </summary>
    public class FileTransfer
    {
        /// <summary>
        /// Bytes per block, where block i starts at offset i * BlockSize. A resumed transfer
        /// rebuilds its offsets from a stored block count, so this value must match the one in use
        /// when that count was recorded.
        /// </summary>
        public const int BlockSize = 262144;
        /// <summary>
        /// Shared by ReadBlock, Write and End. Start sets it to either the upload's temp copy
        /// (opened for reading) or the download's .tmp target (opened for writing).
        /// </summary>
        private FileStream fileStream;
        private FileInfo fileInfo;
        /// <summary>
        /// The partial download target, DownloadTempPath/&lt;DownloadFileId&gt;.tmp, set in Start.
        /// </summary>
        internal string downloadTempFile;
        /// <summary>
        /// Resume log beside the .tmp, holding "transferId,transferredCount". Download rewrites it
        /// after each block.
        /// </summary>
        internal string downloadLogFile;

        /// <summary>
        /// Upload constructor. Start later puts the temp copy's hash into UploadFileInfo, and that
        /// object is then sent to the server in Create.
        /// </summary>
        public FileTransfer(ApiCall fileServerApi, ApiCall appServerApi, FileTransferType type, string uploadLocalFile, FileStore uploadFileInfo, string uploadTempPath, bool useFileSvr)
        {
            this.FileOpApi = new FileOpApi(appServerApi);
            this.TransferApi = new FileTransferApi(fileServerApi);
            this.FileOSSTransferController = new FileOSSTransferController(appServerApi);
            this.Type = type;
            this.UploadLocalFile = uploadLocalFile;
            this.UploadFileInfo = uploadFileInfo;
            this.UploadTempPath = uploadTempPath;
            this.UseFileSvr = useFileSvr;
        }

        /// <summary>
        /// Download constructor. No local path is given here; Start derives the target and log
        /// paths from downloadFileId and downloadTempPath.
        /// </summary>
        public FileTransfer(ApiCall fileServerApi, ApiCall appServerApi, FileTransferType type, string downloadFileId, string downloadTempPath, bool useFileSvr)
        {
            this.FileOpApi = new FileOpApi(appServerApi);
            this.TransferApi = new FileTransferApi(fileServerApi);
            this.FileOSSTransferController = new FileOSSTransferController(appServerApi);
            this.Type = type;
            this.DownloadFileId = downloadFileId;
            this.DownloadTempPath = downloadTempPath;
            this.UseFileSvr = useFileSvr;
        }

        /// <summary>文件传输接口</summary>
        public FileTransferApi TransferApi { get; private set; }
        /// <summary>文件传输阿里云OSS接口</summary>
        public FileOSSTransferController FileOSSTransferController { get; private set; }
        /// <summary>文件操作接口</summary>
        public FileOpApi FileOpApi { get; private set; }
        /// <summary>上传时的本地文件路径</summary>
        public string UploadLocalFile { get; private set; }
        /// <summary>是否使用与文件服务器，否则使用阿里云OSS.</summary>
        public bool UseFileSvr { get; private set; }
        /// <summary>上传文件的临时目录；上传时会复制源文件到临时目录上传，传输完成后会自动清除</summary>
        public string UploadTempPath { get; private set; }
        /// <summary>上传时文件的基本信息</summary>
        public FileStore UploadFileInfo { get; private set; }
        /// <summary>下载成功后，文件的基本信息，source是目标文件的名称</summary>
        public FileStore DownloadFileInfo { get; private set; }
        /// <summary>下载的文件查询ID</summary>
        public string DownloadFileId { get; set; }
        /// <summary>下载的临时保存路径</summary>
        public string DownloadTempPath { get; private set; }
        /// <summary>传输任务ID，用于上传和下载断点续传(重连）</summary>
        public string TransferId { get; private set; }
        /// <summary>上传或下载</summary>
        public FileTransferType Type { get; private set; }
        /// <summary>传输文件大小</summary>
        public int TransferSize { get; private set; }
        /// <summary>已传输文件大小</summary>
        public int TransferredSize { get; private set; }
        /// <summary>块数量</summary>
        public int BlockCount { get; private set; }
        /// <summary>已传输块数量</summary>
        public int TransferredCount { get; private set; }
        /// <summary>传输开始时间</summary>
        public DateTime StartTime { get; private set; }
        /// <summary>传输结束时间</summary>
        public DateTime EndTime { get; private set; }
        /// <summary>是否暂停或取消传输。</summary>
        public bool IsStop { get; private set; }
        /// <summary>是否完成</summary>
        public bool IsComplete { get; private set; }
        /// <summary>
        /// 当调用Stop后会回调该项
        /// </summary>
        public Action StopCallback { get; private set; }

        /// <summary>当前任务下的已传输块索引集合</summary>
        public List<int> TransferredBlocks { get; private set; }

        /// <summary>
        /// 读取源文件的一个块
        /// </summary>
        /// <param name="blockIndex"></param>
        /// <returns></returns>
        private byte[] ReadBlock(int blockIndex)
        {
            // Example: block 2 starts at 524288. For a 600000-byte file the last block is
            // shortened to 600000 - 524288 = 75712 bytes.
            var position = blockIndex * FileTransfer.BlockSize;
            byte[] data = new byte[FileTransfer.BlockSize];
            if (position + FileTransfer.BlockSize > fileInfo.Length)
            {
                data = new byte[fileInfo.Length - position];
            }
            // Seeking to the block's own position lets the loop start mid-file when the server
            // reports blocks already received.
            fileStream.Position = position;
            fileStream.Read(data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// 在目标文件指定写入一个块
        /// </summary>
        /// <param name="blockIndex"></param>
        /// <param name="data"></param>
        public void Write(int blockIndex, byte[] data)
        {
            // Each block lands at index * BlockSize. Combined with OpenOrCreate in Start, a
            // resumed download fills the existing .tmp from the right offset without truncating
            // it.
            var position = blockIndex * FileTransfer.BlockSize;
            fileStream.Seek(position, SeekOrigin.Begin);
            fileStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Prepares the stream and sizes for either direction. It must run before any block is
        /// moved, because ReadBlock, Write and End depend on the fields it sets.
        /// </summary>
        private void Start()
        {
            this.StartTime = DateTime.Now;

            // 准备工作
            if (this.Type == FileTransferType.Upload)
            {
                // 准备上传，在上传前，复制上传源文件到临时传输目录，保证上传文件块的操作，不被源文件的变化影响。
                if (!Directory.Exists(this.UploadTempPath)) Directory.CreateDirectory(this.UploadTempPath);
                // The random GUID name keeps several uploads of the same source from colliding in
                // UploadTempPath.
                var tmpFile = Path.Combine(this.UploadTempPath, Guid.NewGuid().ToString() + ".tmp");
                File.Copy(this.UploadLocalFile, tmpFile);
                this.fileInfo = new FileInfo(tmpFile);
                // File.Copy carries a read-only attribute over, and File.Delete in End would
                // refuse a read-only file, so the attribute is cleared here.
                if (this.fileInfo.IsReadOnly) this.fileInfo.IsReadOnly = false;
                this.TransferSize = (int)this.fileInfo.Length;
                // Rounds up so a partial last block counts. Example: 600000 / 262144 = 2.29,
                // giving 3 blocks. An empty file gives 0 blocks, and the upload loop then sends
                // nothing.
                this.BlockCount = (int)Math.Ceiling(this.fileInfo.Length / (double)FileTransfer.BlockSize);
                // The hash is taken from the copy, so it describes exactly the bytes that will be
                // sent.
                this.UploadFileInfo.hashCode = RalnonoFileUtil.GetHashCode(tmpFile);

                // 上传文件块，读取的还是通过复制的临时文件，这样如果原始的文件有变化也不影响上传。
                this.fileStream = File.Open(tmpFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            else //(this.Type == FileTransferType.Download)
            {
                // 准备下载，在下载前，判断是否正确有上次的下载任务（存在目标文件和日志文件）
                if (!Directory.Exists(this.DownloadTempPath))
                    Directory.CreateDirectory(this.DownloadTempPath);
                //存放
                downloadTempFile = Path.Combine(this.DownloadTempPath, this.DownloadFileId + ".tmp");
                downloadLogFile = Path.Combine(this.DownloadTempPath, this.DownloadFileId + ".log");
                // An existing .tmp together with a well-formed log resumes from the logged
                // transfer id and block count. A .tmp without a log is deleted. Every other case
                // uses the empty GUID as TransferId, which Download then passes to Create.
                if (File.Exists(downloadTempFile))
                {
                    if (File.Exists(downloadLogFile))
                    {
                        var log = File.ReadAllText(downloadLogFile);
                        // The log must split into exactly two parts; otherwise the .tmp is kept,
                        // but the id falls back to the empty GUID.
                        if (log.Split(',').Count() == 2)
                        {
                            this.TransferId = log.Split(',')[0];
                            // int.Parse throws on a non-numeric count. Start runs before
                            // Download's try block, so that exception reaches Download's caller.
                            this.TransferredCount = int.Parse(log.Split(',')[1]);
                        }
                        else
                        {
                            this.TransferId = Guid.Empty.ToString();
                        }
                    }
                    else
                    {
                        File.Delete(downloadTempFile);
                        this.TransferId = Guid.Empty.ToString();
                    }
                }
                else
                {
                    this.TransferId = Guid.Empty.ToString();
                }

                // OpenOrCreate keeps bytes already on disk, so resumed blocks are written in place
                // after them.
                this.fileStream = new FileStream(downloadTempFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
            }
        }

        /// <summary>
        /// 结束传输任务（清理资源）
        /// </summary>
        private void End()
        {
            this.EndTime = DateTime.Now;
            if (this.fileStream != null)
            {
                this.fileStream.Close();
                this.fileStream.Dispose();
                // 删除上传过程中创建的副件
                if (this.Type == FileTransferType.Upload && File.Exists(this.fileStream.Name))
                    File.Delete(this.fileStream.Name);
            }
        }

        /// <summary>
        /// 传输文件（上传）
        /// </summary>
        /// <param name="uploadProgress"></param>
        /// <param name="errInfo"></param>
        public FileStore Upload(Action<int, int> uploadProgress, out string errInfo)
        {
            errInfo = null;

            // Start runs before the try, so an exception from it, such as a missing source file,
            // reaches the caller instead of errInfo, and End is not run.
            this.Start();

            // Counts one block and adds its byte length, then reports (total bytes, bytes sent so
            // far). Exceptions from the caller's callback are swallowed so they cannot abort the
            // transfer.
            Action<int, int> progressAction = (uploadedSize, uploadedIndex) =>
            {
                this.TransferredCount++;
                this.TransferredSize += uploadedSize;
                try { uploadProgress?.Invoke(this.TransferSize, this.TransferredSize); }catch
                {
                    // nothing to do
                }
            };

            try
            {
                CallResult result;

                // Upload always asks for a transfer under the empty GUID. The OSS path also passes
                // TransferredCount, which is 0 on a fresh instance.
                if (UseFileSvr)
                    result = TransferApi.Create(this.Type, Guid.Empty.ToString(), this.UploadFileInfo);
                else
                    result = FileOSSTransferController.Create(this.Type, Guid.Empty.ToString(), this.UploadFileInfo, this.TransferredCount);

                if (!result.IsSucc)
                {
                    errInfo = "Create failure," + result.Error.Message;
                    return null;
                }
                this.TransferId = result.Data.String("transferId");
                // The server may report blocks it already holds, and UploadBlocks then starts at
                // that index. TransferredSize is derived from the count: for example, 3 blocks
                // gives 786432, even if the last of those blocks was shorter.
                this.TransferredCount = result.Data.Int("transferredCount", 0);
                this.TransferredSize = this.TransferredCount * FileTransfer.BlockSize;

                // The boolean result is not read here. A null errInfo marks success, and a loop
                // that stopped early also leaves errInfo null.
                this.UploadBlocks(this.TransferId, progressAction, out errInfo);
                if (errInfo == null)
                {
                    // A stop is acted on only after the loop has returned. A failed cancel throws
                    // into the catch below, which puts its message in errInfo and skips
                    // StopCallback.
                    if (this.IsStop)
                    {
                        // 取消
                        CallResult cancelResult;
                        if (UseFileSvr)
                            cancelResult = TransferApi.Cancel(this.TransferId);
                        else
                            cancelResult = FileOSSTransferController.Cancel(this.TransferId);
                        if (!cancelResult.IsSucc) throw cancelResult.GetException();
                        this.StopCallback?.Invoke();

                        return null;
                    }
                    else
                    {
                        CallResult completeResult;
                        if (UseFileSvr)
                            completeResult = TransferApi.Complete(this.TransferId);
                        else
                            completeResult = FileOSSTransferController.Complete(this.TransferId);

                        if (!completeResult.IsSucc)
                        {
                            errInfo = "Complete failure," + completeResult.Error.Message;
                            return null;
                        }
                        else
                        {
                            FileStore file = completeResult.Data.Get<FileStore>("fileStore");
                            // storeFileName is set from id before the record is written through
                            // FileOpApi, so the app-server record carries the id as its stored
                            // file name.
                            file.storeFileName = file.id;
                            // 服务器写入文件服务器表
                            var loaclCreateFileResult = FileOpApi.CreateFile(file);
                            if (!loaclCreateFileResult.IsSucc)
                            {
                                errInfo = "Complete failure," + loaclCreateFileResult.Error.Message;
                                return null;
                            }
                            // IsComplete is set only when both the transfer completion and the
                            // app-server record have succeeded.
                            this.IsComplete = true;
                            return file;
                        }
                    }
                }

                // Reached when UploadBlocks reported an error through errInfo.
                return null;
            }
            catch (Exception ex)
            {
                errInfo = ex.Message;
                return null;
            }
            finally
            {
                // Runs after every outcome of the try (success, cancel, error or exception),
                // closing the stream and deleting the temp copy.
                this.End();
            }
        }

        /// <summary>
        /// 传输所有Block，并设置传输事件
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="uploadProgress"></param>
        /// <param name="errInfo"></param>
        /// <returns></returns>
        private bool UploadBlocks(string transferId, Action<int, int> uploadProgress, out string errInfo)
        {
            errInfo = null;
            // Holds each OSS part's ETag object in upload order, for the merge call after the
            // loop.
            var endTagArray = new JArray();
            string osskey = string.Empty;
            // Starts at TransferredCount so that blocks the server already reported are skipped.
            for (int iBlock = this.TransferredCount; iBlock < this.BlockCount; iBlock++)
            {
                var blockData = this.ReadBlock(iBlock);
                CallResult result = null;
                if (UseFileSvr)
                {
                    result = TransferApi.UploadBlock(transferId, iBlock, blockData);
                }
                else
                {
                    result = FileOSSTransferController.UploadBlockOss(transferId, iBlock, TransferSize, this.fileInfo, blockData);
                    if (result.IsSucc)
                    {
                        var endTag = result.Data.Get<JObject>("partETag");
                        // The object name from the latest successful part is the one passed to the
                        // merge call.
                        osskey = result.Data.String("objectName");
                        endTagArray.Add(endTag);
                    }
                }

                if (!result.IsSucc)
                {
                    errInfo = $"UploadBlock {iBlock} failure," + result.Error.Message;
                    return false;
                }
                // Checked after a block is sent but before its progress is reported, so at most
                // one more block goes out after Stop. Returning true with errInfo null also skips
                // the merge and lets Upload cancel the transfer.
                if (this.IsStop) return true;

                uploadProgress?.Invoke(blockData.Length, iBlock);
            }

            // oss合并分片
            if (!UseFileSvr)
            {
                // The OSS merge runs only when the loop covered every block without stopping.
                var mergeResult = FileOSSTransferController.UploadBlockOssComplete(transferId, endTagArray, osskey);
                if (!mergeResult.IsSucc)
                {
                    errInfo = "UploadBlockOssComplete failure," + mergeResult.Error.Message;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 传输文件（下载）
        /// </summary>
        /// <param name="downloadProgress"></param>
        /// <param name="errInfo"></param>
        public FileStore Download(Action<int, int> downloadProgress, out string errInfo)
        {
            errInfo = null;
            // Start fixes the resume point from the local .tmp and .log before the server is
            // contacted.
            this.Start();

            // After each block, rewrites the log as "id,count"; FileMode.Create truncates it, so
            // only the latest pair is kept. Progress here is reported in blocks (BlockCount,
            // TransferredCount), unlike Upload, which reports bytes.
            Action<int, int> progressAction = (downloadedSize, downloadedIndex) =>
            {
                this.TransferredCount++;
                this.TransferredSize += downloadedSize;
                // 记录日志（为了重连 和 妥善存放）
                using (var logFile = new FileStream(this.downloadLogFile, FileMode.Create, FileAccess.ReadWrite))
                {
                    var log = System.Text.Encoding.UTF8.GetBytes(this.TransferId + "," + this.TransferredCount);
                    logFile.Write(log, 0, log.Length);
                }

                try
                {
                    downloadProgress?.Invoke(this.BlockCount, this.TransferredCount);
                }
                catch
                {
                    // nothing to do for ui errors
                }
            };

            try
            {
                // 如果服务器端没有此文件则返回错误
                var statResult = FileOpApi.ReadStore(DownloadFileId);
                if (!statResult.IsSucc) { errInfo = "Create failure," + statResult.Error.Message; return null; }

                CallResult result = null;

                FileStore info = statResult.Data.ToObject<FileStore>();
                if (UseFileSvr)
                {
                    // The file server receives the record plus the number of blocks already on
                    // disk as lastSize. OSS receives the same count as a separate argument.
                    result = TransferApi.Create(this.Type, this.TransferId, new { fileStore = info, lastSize = this.TransferredCount });
                }
                else
                {
                    result = FileOSSTransferController.Create(this.Type, this.TransferId, info, this.TransferredCount);
                }

                if (!result.IsSucc)
                {
                    errInfo = "Create failure," + result.Error.Message;
                    return null;
                }
                // The server's transfer id replaces any logged id, and later log lines use it.
                this.TransferId = (string)result.Data["transferId"];
                this.DownloadFileInfo = result.Data.Object("fileStore").ToObject<FileStore>();
                // Size comes from the server's record, not from the local file. For example, a
                // size of 600000 gives 3 blocks.
                this.TransferSize = this.DownloadFileInfo.size;
                this.BlockCount = (int)Math.Ceiling(this.TransferSize / (double)FileTransfer.BlockSize);

                // Unlike Upload, this uses the boolean result to decide the flow.
                if (this.DownloadBlocks(this.TransferId, progressAction, out errInfo))
                {

                    if (this.IsStop)
                    {
                        // 取消
                        var result2 = UseFileSvr ? TransferApi.Cancel(this.TransferId) : FileOSSTransferController.Cancel(this.TransferId);
                        if (!result2.IsSucc) throw result2.GetException();
                        this.StopCallback?.Invoke();

                        return null;
                    }
                    else
                    {

                        var result2 = UseFileSvr ? TransferApi.Complete(this.TransferId) : FileOSSTransferController.Complete(this.TransferId);

                        if (!result2.IsSucc)
                        {
                            errInfo = "Complete failure," + result2.Error.Message;
                            return null;
                        }
                        else
                        {
                            // Returns the record only; the bytes stay in downloadTempFile, which
                            // End leaves in place along with the log.
                            return this.DownloadFileInfo;
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                errInfo = ex.Message;
                return null;
            }
            finally
            {
                // Runs on every exit path. Any error text containing "does not exist" is replaced
                // by a fixed Chinese message meaning "file does not exist".
                if (errInfo!=null&&errInfo.Contains("does not exist"))
                {
                    errInfo = "文件不存在";
                }
                this.End();
            }
        }

        /// <summary>
        /// 传输所有Block，并设置传输事件
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="downloadProgress"></param>
        /// <param name="errInfo"></param>
        /// <returns></returns>
        private bool DownloadBlocks(string transferId, Action<int, int> downloadProgress, out string errInfo)
        {
            errInfo = null;

            // Resumes at TransferredCount, the block count read from the log, so blocks already on
            // disk are not fetched again.
            for (int iBlock = this.TransferredCount; iBlock < this.BlockCount; iBlock++)
            {
                var result = UseFileSvr ? TransferApi.DownloadBlock(transferId, iBlock) : FileOSSTransferController.DownloadBlockOss(transferId, iBlock);
                if (!result.IsSucc)
                {
                    errInfo = $"DownloadBlock {iBlock} failure," + result.Error.Message;
                    return false;
                }

                // The block is written before the stop check, so a stopped transfer keeps it on
                // disk. Its progress, and therefore its log entry, is skipped, so a resume fetches
                // that block again.
                this.Write(iBlock, result.BinData);
                if (this.IsStop) return true;
                downloadProgress?.Invoke(this.BlockCount, iBlock);
            }

            return true;
        }


        /// <summary>
        /// 暂停或取消传输
        /// </summary>
        public void Stop(Action stopCallback = null)
        {
            // Only records the request. The running loop notices it after its current block,
            // cancels the server transfer and then invokes the callback.
            this.StopCallback = stopCallback;
            this.IsStop = true;
        }

        /// <summary>
        /// 从暂停恢复传输
        /// </summary>
        public void Recovery()
        {
            // Only clears the flag. A loop that has already returned is not restarted, so the
            // transfer has to be run again to continue.
            this.IsStop = false;
        }


        /// <summary>
        /// Variant of Upload that always uses the file server API. It returns the completed record
        /// without setting storeFileName and without writing it through FileOpApi.
        /// </summary>
        public FileStore Upload1(Action<int, int> uploadProgress, out string errInfo)
        {
            errInfo = null;

            this.Start();

            Action<int, int> progressAction = (uploadedSize, uploadedIndex) =>
            {
                this.TransferredCount++;
                this.TransferredSize += uploadedSize;
                try { uploadProgress?.Invoke(this.TransferSize, this.TransferredSize); } catch 
                {
                    // nothing to do
                }
            };

            try
            {
                var result = TransferApi.Create(this.Type, Guid.Empty.ToString(), this.UploadFileInfo);
                if (!result.IsSucc)
                {
                    errInfo = "Create failure," + result.Error.Message;
                    return null;
                }
                this.TransferId = result.Data.String("transferId");
                this.TransferredCount = result.Data.Int("transferredCount", 0);
                this.TransferredSize = this.TransferredCount * FileTransfer.BlockSize;

                this.UploadBlocks(this.TransferId, progressAction, out errInfo);
                if (errInfo == null)
                {
                    if (this.IsStop)
                    {
                        // 取消
                        var result2 = TransferApi.Cancel(this.TransferId);
                        if (!result2.IsSucc) throw result2.GetException();
                        this.StopCallback?.Invoke();

                        return null;
                    }
                    else
                    {
                        var result2 = TransferApi.Complete(this.TransferId);
                        if (!result2.IsSucc)
                        {
                            errInfo = "Complete failure," + result2.Error.Message;
                            return null;
                        }
                        else
                        {
                            FileStore file = result2.Data.Get<FileStore>("fileStore");
                            this.IsComplete = true;
                            return file;
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                errInfo = ex.Message;
                return null;
            }
            finally
            {
                this.End();
            }
        }
    }

}
