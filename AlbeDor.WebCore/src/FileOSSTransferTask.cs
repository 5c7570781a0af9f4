/*
 * Holds the state of one transfer: its FileStore, direction, counters and, for downloads, an open
 * stream of the whole object. The controller creates the task and keeps it in its shared table.
 * For each uploaded block it calls WriteOss to get the offset and part size; for each downloaded
 * block it calls Read, which reaches back through a new controller to fetch a byte range by this
 * task's Id. Read and WriteOss refresh LastActiveTime, which the controller's idle sweep checks,
 * and Close releases the stream.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using AcsModel.System;
using AlbeDor.WebDtos;
using Newtonsoft.Json.Linq;
using System.IO;

namespace AlbeDor.WebCore
{
    public class FileOSSTransferTask
    {
        public FileOSSTransferTask(FileTransferType type, FileStore transferFile, int transferredSize, string uploadId = "")
        {
            // Changes the caller's FileStore in place: the literal "undefined" becomes an empty
            // storePath, which puts the object directly under the root.
            transferFile.storePath = transferFile.storePath == "undefined" ? "" : transferFile.storePath;

            this.Type = type;
            // An upload takes its OSS upload ID as its Id; any other transfer gets a new Guid
            // written as 32 hex digits without dashes.
            this.Id = string.IsNullOrEmpty(uploadId) ? Guid.NewGuid().ToString("N") : uploadId;
            this.TransferFile = transferFile;
            // Create passes its transferredCount argument in here.
            this.TransferedSize = transferredSize;

            this.TransferredBlocks = new List<int>();
        }

        private const int BlockSize = FileTransfer.BlockSize;  //  与FileTransfer的块大小一致，块索引才指向同一段数据

        /// <summary>
        /// Opened by Open on the first Read and released by Close.
        /// </summary>
        private Stream downloadMemoryStream;
        private FileInfo fileInfo;

        public string Id { get; private set; }

        public FileTransferType Type { get; private set; }

        public FileStore TransferFile { get; private set; }

        public DateTime StartTime { get; private set; }
        /// <summary>
        /// Set only by Read and WriteOss. Until then it holds DateTime.MinValue, which the
        /// controller's 30-second idle sweep already counts as expired.
        /// </summary>
        public DateTime LastActiveTime { get; private set; }
        public DateTime EndTime { get; private set; }

        /// <summary>
        /// 传输文件大小
        /// </summary>
        public int TransferSize { get; private set; }

        /// <summary>
        /// 已传输文件大小
        /// </summary>
        public int TransferedSize { get; private set; }

        public int BlockCount { get; private set; } //总物理块数

        /// <summary>
        /// 已传输文件数
        /// </summary>
        public int TransferredCount { get; private set; }

        /// <summary>
        /// 已传输文件块
        /// </summary>
        public List<int> TransferredBlocks { get; private set; }

        /// <summary>
        /// Gets the whole object as a stream through a new controller, which finds this task by Id
        /// in the shared table and names the object from TransferFile. The stream's length becomes
        /// TransferSize, so the task must still be registered when this runs.
        /// </summary>
        void Open(ApiCall apiCall)
        {
            FileOSSTransferController fileOSSController = new FileOSSTransferController(apiCall);

            downloadMemoryStream = fileOSSController.GetDownloadStreamByOss(this.Id);

            this.TransferSize = (int)downloadMemoryStream.Length;
        }

        public byte[] Read(int blockIndex, ApiCall apiCall = null)
        {
            if (downloadMemoryStream == null)
            {
                Open(apiCall);
            }

            // The object's length must equal the size on record; any difference throws before any
            // range is read.
            if (this.TransferFile.size != this.TransferSize)
            {
                throw new Exception("文件大小和数据库的记录不一致!");
            }

            int offset = blockIndex * BlockSize;
            int count = BlockSize;

            int fileLen = this.TransferSize;
            // The last block is cut short. For example, with a 600,000-byte file, block 2 starts
            // at 524288 and reads 75712 bytes. An index past the end gives a negative
            // count.
            if (offset + BlockSize > fileLen)
            {
                count = fileLen - offset;
            }

            byte[] buffer = new byte[count];

            // A new controller is used for each block and loads the OSS settings again through
            // apiCall. It requests the bytes from offset to offset+count−1, inclusive.
            FileOSSTransferController fileOSSController = new FileOSSTransferController(apiCall);

            Stream stream = fileOSSController.GetDownloadStreamByOss(this.Id, offset, (offset + count - 1));
            int bytesRead = 0;
            byte[] chunk = new byte[count];
            int count1 = 0;
            // Reads until the range stream ends, copying each read into chunk after the bytes
            // already gathered. count1 ends as the number of bytes received.
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                Buffer.BlockCopy(buffer, 0, chunk, count1, bytesRead);
                count1 += bytesRead;
            }

            // The download total counts the bytes actually received for this block.
            this.TransferedSize += count1;
            this.LastActiveTime = DateTime.Now;

            return chunk;
        }

        /// <summary>
        /// OSS写入
        /// </summary>
        /// <param name="blockIndex"></param>
        /// <param name="ossRoot"></param>
        /// <returns></returns>
        public Tuple<long,string,int> WriteOss(int blockIndex, string ossRoot)
        {
            string path = CombineStorePath(ossRoot, this.TransferFile.storePath);//创新OSS时 前面拼一个文件根目录 自然前面指定的那个OSSKey也是不包含root的 

            string extension = System.IO.Path.GetExtension(this.TransferFile.fileName);

            string objectName = path + "/" + TransferFile.id + extension;
            objectName = objectName.Replace("\\", "/");

            // Multiplying by long keeps large indexes from overflowing int; block 10000 gives offset
            // 2621440000.
            long offset = blockIndex * (long)BlockSize;
            // Stamping activity keeps the idle sweep from removing an upload that is still sending
            // blocks. A block sent again is recorded again in TransferredBlocks.
            this.LastActiveTime = DateTime.Now;
            TransferredBlocks.Add(blockIndex);

            // The part size is always the full BlockSize, the last block included.
            return new Tuple<long, string, int>(offset, objectName, BlockSize);
        }

        /// <summary>
        /// Same rules as the controller's CombineStorePath: storePath is relative, ".." segments
        /// throw, and an empty root returns storePath alone.
        /// </summary>
        private static string CombineStorePath(string root, string storePath)
        {
            string relative = (storePath ?? string.Empty).Replace("\\", "/").TrimStart('/');
            if (Array.IndexOf(relative.Split('/'), "..") >= 0)
            {
                throw new ArgumentException("存储路径无效");
            }
            if (string.IsNullOrEmpty(root))
            {
                return relative;
            }
            string normalizedRoot = root.Replace("\\", "/").TrimEnd('/');
            return relative.Length == 0 ? normalizedRoot : normalizedRoot + "/" + relative;
        }

        public string GetDownLoadFileName(string ossRoot)
        {
            string extension = System.IO.Path.GetExtension(this.TransferFile.fileName);
            // Joined as given, with no separator between root and storePath and no normalising.
            // Root "temps" with storePath "/a", storeFileName "f" and fileName "x.txt" gives
            // "temps/a/f.txt". This uses storeFileName where upload object names use the id.
            return ossRoot + TransferFile.storePath + "/" + TransferFile.storeFileName + extension;
        }

        public void SetTransferedSize(int uploadedSize)
        {
            // Adds to the running total; UploadBlockOss passes the part size.
            TransferedSize += uploadedSize;
        }

        public void Close()
        {
            // EndTime is stamped on every call. Dispose has nothing left to do once the stream is
            // gone, so a repeated Close only moves EndTime.
            this.EndTime = DateTime.Now;

            Dispose();
        }

        private void Dispose()
        {
            // A download task holds a stream only after its first Read; an upload task never opens
            // one.
            if (downloadMemoryStream != null)
            {
                downloadMemoryStream.Close();
                downloadMemoryStream.Dispose();
                downloadMemoryStream = null;
            }
        }
    }

}
