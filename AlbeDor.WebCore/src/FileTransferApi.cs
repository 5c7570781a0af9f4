/*
 * Maps each file-server transfer step to a call on the wrapped ApiCall. Ids and block indexes go
 * as the second argument, and any payload goes as the third.
 */
using Newtonsoft.Json.Linq;
using RalnonoModel;

namespace AlbeDor.WebCore
{
    public class FileTransferApi
    {
        ApiCall apiCall;

        public FileTransferApi(ApiCall apiCall)
        {
            this.apiCall = apiCall;
        }

        public CallResult Create(FileTransferType type, string TransferId, object transferInfo)
        {
            return apiCall.Post("api/FileTransfer/Create", new { type, TransferId }, transferInfo);
        }

        public CallResult UploadBlock(string transferId, int blockIndex, byte[] data)
        {
            return apiCall.Post("api/FileTransfer/UploadBlock", new { transferId, blockIndex }, data);
        }

        public CallResult DownloadBlock(string transferId, int blockIndex)
        {
            // Uses GetBinary so the block arrives as raw bytes, which FileTransfer writes from
            // BinData.
            return apiCall.GetBinary("api/FileTransfer/DownloadBlock", new { transferId, blockIndex });
        }

        public CallResult Cancel(string transferId)
        {
            return apiCall.Post("api/FileTransfer/Cancel", new { transferId }, null);
        }

        public CallResult Complete(string transferId)
        {
            return apiCall.Post("api/FileTransfer/Complete", new { transferId },string.Empty);
        }

        public CallResult CopyFile(object obj)
        {
            return apiCall.Post("api/FileTransfer/CopyFile", null,obj);
        }
    }



}
