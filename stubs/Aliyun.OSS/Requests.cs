// Stand-in for the request, result and part types of Aliyun.OSS (the package is not served): the
// members the callers set and read, handled by the local-folder OssClient stand-in.
using System.Net;

namespace Aliyun.OSS
{
    public abstract class ObjectRequest
    {
        protected ObjectRequest(string bucketName, string key)
        {
            BucketName = bucketName;
            Key = key;
        }

        public string BucketName { get; }
        public string Key { get; }
    }

    public class InitiateMultipartUploadRequest : ObjectRequest
    {
        public InitiateMultipartUploadRequest(string bucketName, string key) : base(bucketName, key) { }
    }

    public class InitiateMultipartUploadResult
    {
        public string UploadId { get; internal set; }
    }

    public class UploadPartRequest : ObjectRequest
    {
        public UploadPartRequest(string bucketName, string key, string uploadId) : base(bucketName, key)
        {
            UploadId = uploadId;
        }

        public string UploadId { get; }
        public Stream InputStream { get; set; }
        public long? PartSize { get; set; }
        public int? PartNumber { get; set; }
    }

    public class UploadPartResult
    {
        public string ETag { get; internal set; }
    }

    public class PartETag
    {
        public PartETag(int partNumber, string eTag, string crc64, long length)
        {
            PartNumber = partNumber;
            ETag = eTag;
            Crc64 = crc64;
            Length = length;
        }

        public int PartNumber { get; }
        public string ETag { get; }
        public string Crc64 { get; }
        public long Length { get; }
    }

    public class CompleteMultipartUploadRequest : ObjectRequest
    {
        public CompleteMultipartUploadRequest(string bucketName, string key, string uploadId) : base(bucketName, key)
        {
            UploadId = uploadId;
        }

        public string UploadId { get; }
        public IList<PartETag> PartETags { get; } = new List<PartETag>();
    }

    public class CompleteMultipartUploadResult
    {
        public HttpStatusCode HttpStatusCode { get; internal set; }
    }

    public class AbortMultipartUploadRequest : ObjectRequest
    {
        public AbortMultipartUploadRequest(string bucketName, string key, string uploadId) : base(bucketName, key)
        {
            UploadId = uploadId;
        }

        public string UploadId { get; }
    }

    public class StreamTransferProgressArgs : EventArgs
    {
        internal StreamTransferProgressArgs(long transferred, long total)
        {
            TransferredBytes = transferred;
            TotalBytes = total;
        }

        public long TransferredBytes { get; }
        public long TotalBytes { get; }
    }

    public class PutObjectRequest : ObjectRequest
    {
        public PutObjectRequest(string bucketName, string key, Stream content) : base(bucketName, key)
        {
            Content = content;
        }

        public Stream Content { get; }

        public event EventHandler<StreamTransferProgressArgs> StreamTransferProgress;

        internal void OnProgress(long transferred, long total)
        {
            StreamTransferProgress?.Invoke(this, new StreamTransferProgressArgs(transferred, total));
        }
    }

    public class PutObjectResult
    {
        public HttpStatusCode HttpStatusCode { get; internal set; }
    }

    public class GetObjectRequest : ObjectRequest
    {
        public GetObjectRequest(string bucketName, string key) : base(bucketName, key) { }

        internal long[] Range { get; private set; }

        /// <summary>Both positions are inclusive byte indexes.</summary>
        public void SetRange(long start, long end)
        {
            Range = new[] { start, end };
        }
    }

    public class OssObject
    {
        public Stream Content { get; internal set; }
        public long ContentLength { get; internal set; }
    }

    public class GetObjectMetadataRequest : ObjectRequest
    {
        public GetObjectMetadataRequest(string bucketName, string key) : base(bucketName, key) { }
    }

    public class ObjectMetadata
    {
        public long ContentLength { get; internal set; }
    }

    public class DeleteObjectRequest : ObjectRequest
    {
        public DeleteObjectRequest(string bucketName, string key) : base(bucketName, key) { }
    }
}
