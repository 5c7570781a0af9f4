/*
 * Downloads several server files as one continuous byte stream in 2 MiB blocks, then cuts that
 * stream back into separate files in a temp directory. Download resumes or starts a temp file and
 * log named from DownloadId. It asks the server to create a transfer that returns each file's size
 * and extension, then fetches the remaining blocks in order. Write maps each block onto the files
 * it spans, appending to the temp file and moving it to <fileId><ext> once a file is complete.
 * After each block, the log records the transfer id and block index for resuming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// 写入的文件项。
    /// </summary>
    public class WriteFileItem
    {
        /// <summary>
        /// One slice of a block: the index into FileIds and FileSizes, the offset within that file,
        /// and the byte count.
        /// </summary>
        public int Index;
        public int Offset;
        public int Size;
    }
    /// <summary>
    /// 多文件下载器
    /// </summary>
    public class MultiFileDownloader
    {
        /// <summary>
        /// 2,097,152 bytes per block; block n begins at byte n × BlockSize of the concatenated
        /// stream.
        /// </summary>
        public const int BlockSize = 1024 * 1024 * 2;
        /// <summary>
        /// Stream on the temp file for the file currently being assembled. It is replaced after
        /// each completed file and closed by End.
        /// </summary>
        internal FileStream fileStream;
        internal string downloadTempFile;
        internal string downloadLogFile;
        /// <summary>
        /// 构造一个下载器对象。
        /// </summary>
        /// <param name="fileServerApi">文件服务器调用对象。</param>
        /// <param name="appServerApi">应用服务器调用对象。</param>
        /// <param name="fileIds">文件Id列表。</param>
        /// <param name="tempPath">暂存目录。</param>
        public MultiFileDownloader(ApiCall fileServerApi, ApiCall appServerApi, string[] fileIds, string tempPath)
        {
            FileOpApi = new FileOpApi(appServerApi);
            MultiDownloadApi = new MultiDownloadApi(fileServerApi);
            FileIds = fileIds;
            TempPath = tempPath;
            TransferredIndex = -1;
            string codes = string.Join(",", fileIds);
            // The temp and log file names come from this value. Start finds a previous run's files
            // only if the same id list yields the same DownloadId.
            DownloadId = StringUtility.GetHashCode(codes);
        }
        /// <summary>
        /// 文件多块下载调用对象;
        /// </summary>
        public MultiDownloadApi MultiDownloadApi { get; private set; }
        /// <summary>
        /// 文件操作调用对象;
        /// </summary>
        public FileOpApi FileOpApi { get; private set; }
        /// <summary>
        /// 下载标识码。
        /// </summary>
        public string DownloadId { get; set; }
        /// <summary>
        /// 文件下载列表。
        /// </summary>
        public string[] FileIds { get; set; }
        /// <summary>
        /// 暂存目录
        /// </summary>
        public string TempPath { get; private set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public List<int> FileSizes { get; set; }
        /// <summary>
        /// 文件扩展名。据此可确定存储到本地的文件名。
        /// </summary>
        public List<string> FileExts { get; set; }
        /// <summary>
        /// 下载传输标识码。
        /// </summary>
        public string TransferId { get; private set; }
        /// <summary>
        /// 下载总字节数。
        /// </summary>
        public int TotalSize { get; private set; }
        /// <summary>
        /// 已传输字节数。
        /// </summary>
        public int TransferredSize { get; private set; }
        /// <summary>
        /// 已传输块索引。
        /// </summary>
        public int TransferredIndex { get; private set; }
        /// <summary>
        /// 文件分成的块数。
        /// </summary>
        public int BlockCount { get; set; }
        /// <summary>
        /// 启动下载器时间。
        /// </summary>
        public DateTime StartTime { get;private set; }
        /// <summary>
        /// 结束下载器时间。
        /// </summary>
        public DateTime EndTime { get; private set; }

        /// <summary>
        /// 是否已经被终止。
        /// </summary>
        public bool IsStop { get; private set; }
        /// <summary>
        /// 是否完成。
        /// </summary>
        public bool IsComplete { get; private set; }
        /// <summary>
        /// 终止时的反馈函数。
        /// </summary>
        public Action StopCallback { get; private set; }
        /// <summary>
        /// 写入块数据。每次下载块之后调用。
        /// </summary>
        /// <param name="blockIndex">块索引。</param>
        /// <param name="data">块数据。</param>
        public void Write(int blockIndex, byte[] data)
        {
            //计算下载数据定位信息。
            int downLoadOffsetBegin = blockIndex * MultiFileDownloader.BlockSize;//下载数据的开始定位。
            // Full block size except for the last block. With TotalSize 5,000,000, block 2 starts
            // at 4,194,304 and writes 805,696 bytes.
            int writeSize = MultiFileDownloader.BlockSize;//本次写入大小。
            if (downLoadOffsetBegin + MultiFileDownloader.BlockSize > TotalSize)
            {
                writeSize = TotalSize - downLoadOffsetBegin;
            }
            int blockWriteSize = writeSize;//本次写入的总大小。
            int dataOffset = 0;//要被写入的数据段偏移量
            //获取要写入的文件项的索引下标、数据偏移、
            int fileOffsetBegin = 0;//文件偏移量
            int offsetTemp = 0;
            int fileIdx = 0;//文件索引
            int fileIdxOffset = 0;//文件开始定位
            // Finds the file holding the block's first byte by walking cumulative sizes. With
            // sizes [3,000,000, 2,000,000], block 1 (start 2,097,152) lands in file 0 at offset
            // 2,097,152, and block 2 (start 4,194,304) lands in file 1 at offset 1,194,304.
            for (int i = 0; i < FileSizes.Count; i++)
            {
                offsetTemp = fileOffsetBegin + FileSizes[i];//文件偏移量+文件大小
                if (downLoadOffsetBegin >= fileOffsetBegin && downLoadOffsetBegin < offsetTemp)
                {
                    fileIdx = i;
                    fileIdxOffset = downLoadOffsetBegin - fileOffsetBegin;//文件开始定位=下载数据的开始定位-文件偏移量
                    break;
                }
                fileOffsetBegin = offsetTemp;
            }
            //计算出要写入的数据集合
            List<WriteFileItem> writeFileItems = new List<WriteFileItem>();
            int fileSize;
            // A slice that reaches or passes the end of the current file takes the rest of that
            // file, and the loop moves on to the next file. Otherwise the remainder fits and the
            // loop stops. In the example, block 1 becomes 902,848 bytes for file 0 and 1,194,304
            // for file 1.
            do
            {
                fileSize = FileSizes[fileIdx];//文件大小
                if (fileIdxOffset + writeSize >= fileSize)//文件开始定位下载数据
                {
                    var item = new WriteFileItem() { Index = fileIdx, Offset = fileIdxOffset, Size = fileSize - fileIdxOffset };
                    writeFileItems.Add(item);
                    writeSize -= item.Size;
                    fileIdxOffset = 0;
                    fileIdx++;
                }
                else
                {
                    var item = new WriteFileItem() { Index = fileIdx, Offset = fileIdxOffset, Size = writeSize };
                    writeFileItems.Add(item);
                    break;
                }
            } while (fileIdx < FileIds.Length);
            //写入到文件流。
            int position = 0;
            for (int i = 0; i < writeFileItems.Count; i++)
            {
                WriteFileItem item = writeFileItems[i];
                // Each slice must start exactly where the temp file currently ends. Blocks must
                // therefore arrive in order, and a resumed temp file must match the logged block
                // index, or this throws.
                if (fileStream.Length != item.Offset)
                {
                    throw new Exception("下载数据的偏移位置不匹配。");
                }
                fileStream.Position = fileStream.Length;
                fileStream.Write(data, position, item.Size);
                // The last slice of the last file finishes the download only when this block
                // reaches TotalSize; the final file is then moved into place.
                if (i == writeFileItems.Count - 1 && item.Index == FileIds.Length - 1)
                {
                    if (downLoadOffsetBegin + blockWriteSize >= TotalSize)
                    {
                        SetDownloadedFile(item.Index);
                        break;
                    }
                }
                else
                {
                    // A slice followed by one for a different file completes its file. That file
                    // is moved to its final name, and a new empty temp file is opened at the freed
                    // path for the next one.
                    if (i < writeFileItems.Count - 1 && writeFileItems[i + 1].Index != item.Index)
                    {
                        SetDownloadedFile(item.Index);
                        fileStream = new FileStream(downloadTempFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
                    }
                }
                position += item.Size;
            }
        }
        /// <summary>
        /// On a size mismatch against the server-reported size, the stream is closed and an
        /// exception is thrown without moving anything. Otherwise any existing
        /// &lt;fileId&gt;&lt;ext&gt; in TempPath is replaced by the temp file, and fileStream stays
        /// null until Write opens another.
        /// </summary>
        private void SetDownloadedFile(int fileIdx)
        {
            var fileSize = FileSizes[fileIdx];
            if (fileStream.Length != fileSize)
            {
                fileStream.Close();
                fileStream.Dispose();
                throw new Exception("下载文件的大小不匹配.");
            }
            fileStream.Close();
            fileStream.Dispose();
            var dstFile = Path.Combine(TempPath, FileIds[fileIdx] + FileExts[fileIdx]);
            if (File.Exists(dstFile))
            {
                File.Delete(dstFile);
            }
            File.Move(downloadTempFile, dstFile);
            fileStream = null;

        }
        /// <summary>
        /// An existing temp file is resumed only when the log holds exactly two comma-separated
        /// parts: the transfer id and the last block index. In every other case the temp file is
        /// deleted, and TransferId becomes the empty GUID so the server starts a new transfer.
        /// </summary>
        private void Start()
        {
            StartTime = DateTime.Now;
            if (!Directory.Exists(TempPath))
            {
                Directory.CreateDirectory(TempPath);
            }
            downloadTempFile = Path.Combine(TempPath, DownloadId + ".tmp");
            downloadLogFile = Path.Combine(TempPath, DownloadId + ".log");
            if (File.Exists(downloadTempFile))//假定是继续下载
            {
                if (File.Exists(downloadLogFile))
                {
                    string log = File.ReadAllText(downloadLogFile);
                    if (log.Split(',').Count() == 2)
                    {
                        TransferId = log.Split(',')[0];
                        TransferredIndex = int.Parse(log.Split(',')[1]);
                    }
                    else
                    {
                        TransferId = Guid.Empty.ToString();
                        File.Delete(downloadTempFile);
                    }
                }
                else
                {
                    File.Delete(downloadTempFile);
                    TransferId = Guid.Empty.ToString();
                }
            }
            else
            {
                TransferId = Guid.Empty.ToString();
            }
            // OpenOrCreate keeps the bytes of a resumed temp file, so Write's length check lines
            // up with the next block.
            fileStream = new FileStream(downloadTempFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
        }
        /// <summary>
        /// 下载文件。
        /// </summary>
        /// <param name="downloadProgress">下载进度反馈函数。</param>
        /// <param name="errInfo">错误信息。</param>
        public void Download(Action<int, int> downloadProgress, out string errInfo)
        {
            errInfo = null;
            Start();
            // Per-block callback: it adds the block's bytes and writes "<TransferId>,<index>" to
            // the log before reporting progress, so the log names the last block already passed to
            // Write. Exceptions from the caller's progress handler are swallowed.
            Action<int, int> act = (int downloadedSize, int blockIndex) =>
            {
                TransferredSize += downloadedSize;
                TransferredIndex = blockIndex;
                File.WriteAllText(downloadLogFile, TransferId + "," + TransferredIndex);
                try
                {
                    downloadProgress?.Invoke(TotalSize, TransferredSize);
                }
                catch
                {

                }
            };
            try
            {
                // Create receives the ids and TransferredSize. Its reply supplies the transferId
                // used from here on, plus per-file sizes and extensions, which the code indexes in
                // FileIds order.
                var result = MultiDownloadApi.Create(TransferId, new { FileIds = FileIds, DownloadedSize = TransferredSize });
                if (!result.IsSucc)
                {
                    errInfo = "Create failure," + result.Error.Message;
                    return;
                }
                TransferId = (string)result.Data["transferId"];
                FileSizes = result.Data.Array("fileSizes").ToList<int>();
                FileExts = result.Data.Array("fileExts").ToList<string>();
                TotalSize = FileSizes.Sum();
                // Ceiling division, so TotalSize 5,000,000 gives 3 blocks, numbered 0 to 2.
                BlockCount = (int)Math.Ceiling(TotalSize / (double)BlockSize);
                if (DownloadBlocks(TransferId, act, out errInfo))
                {
                    // A stop requested during the loop cancels the transfer on the server. The log
                    // and the temp file are left in place, and StopCallback runs only if Cancel
                    // succeeds.
                    if (IsStop)//终止下载。
                    {
                        var response = MultiDownloadApi.Cancel(TransferId);
                        if (!response.IsSucc)
                        {
                            throw response.GetException();
                        }
                        else
                        {
                            StopCallback?.Invoke();
                        }
                        return;
                    }
                    else
                    {
                        var response = MultiDownloadApi.Complete(TransferId);
                        if (!response.IsSucc)
                        {
                            errInfo = "Complete failure," + response.Error.Message;
                            return;
                        }
                        else
                        {
                            // Only a confirmed completion deletes the log; the last Write has
                            // already moved the temp file away.
                            File.Delete(downloadLogFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions end here as errInfo text, including offset or size mismatches thrown
                // by Write and a failed Cancel.
                errInfo = ex.Message;
                return;
            }
            finally
            {
                // End runs on every exit path, including the early returns, and closes any temp
                // stream still open.
                End();
            }
        }
        private bool DownloadBlocks(string transferId, Action<int, int> downloadAction, out string errInfo)
        {
            errInfo = null;
            // Starts after the last logged block, or at 0 on a fresh download. The first failed
            // block sets errInfo and returns false, so Download neither completes nor cancels the
            // transfer.
            for (int blockIndex = TransferredIndex + 1; blockIndex < BlockCount; blockIndex++)
            {
                var response = MultiDownloadApi.DownloadBlock(transferId, blockIndex);
                if (!response.IsSucc)
                {
                    errInfo = $"DownloadBlock {blockIndex} failure," + response.Error.Message;
                    return false;
                }
                Write(blockIndex, response.BinData);
                // IsStop is checked only after a block has been written and logged, so stopping
                // never leaves a half-written block.
                if (IsStop)
                {
                    downloadAction?.Invoke(response.BinData.Length, blockIndex);
                    return true;
                }
                else
                {
                    downloadAction?.Invoke(response.BinData.Length, blockIndex);
                }
            }
            return true;
        }
        private void End()
        {
            EndTime=DateTime.Now;
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream.Dispose();
            }
        }
        /// <summary>
        /// 终止执行当前的下载。
        /// </summary>
        /// <param name="stopCallback">终止后的反馈方法。</param>
        public void Stop(Action stopCallback=null)
        {
            // Only records the request. Download notices it after the current block and invokes
            // stopCallback once the server Cancel succeeds.
            StopCallback=stopCallback;
            IsStop = true;
        }
        /// <summary>
        /// Clears the stop flag only; the next Download call goes through Start again, which
        /// reloads the block index from the log.
        /// </summary>
        public void Recovery()
        {
            IsStop = false;
        }
    }
}
