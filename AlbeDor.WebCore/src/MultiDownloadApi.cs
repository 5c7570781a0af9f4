/*
 * Wraps the file server's multi-file download endpoints in the order a download uses them. A
 * transfer is created, blocks are fetched by index, and the transfer is then completed or
 * cancelled, each call keyed by transferId.
 */
namespace AlbeDor.WebCore
{
    public class MultiDownloadApi
    {
        private ApiCall apiCall;
        public MultiDownloadApi(ApiCall apiCall)
        {
            this.apiCall=apiCall;
        }
        public CallResult Create(string transferId, object transferInfo)
        {
            return apiCall.Post("api/multifiledownload/Create", new { transferId = transferId }, transferInfo);
        }
        public CallResult DownloadBlock(string transferId, int blockIndex)
        {
            // Uses GetBinary, so the block bytes come back as the result's binary data rather than
            // parsed JSON.
            return apiCall.GetBinary("api/multifiledownload/DownloadBlock", new { transferId = transferId,blockIndex=blockIndex });
        }
        public CallResult Cancel(string transferId)
        {
            return apiCall.Post("api/multifiledownload/Cancel", new { transferId = transferId }, null);
        }
        public CallResult Complete(string transferId)
        {
            // Sends an empty-string body, whereas Cancel sends null.
            return apiCall.Post("api/multifiledownload/Complete", new { transferId = transferId }, string.Empty);
        }

    }
}
