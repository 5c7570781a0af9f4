// Stand-in for Tencent COSXML's object requests and results and its progress callback (the COSXML
// package is not served): the members the callers use, carried out by the local-folder CosXmlServer.
using COSXML.Callback;

namespace COSXML.Callback
{
    public delegate void OnProgressCallback(long completed, long total);
}

namespace COSXML.Model.Object
{
    public abstract class ObjectRequest
    {
        protected ObjectRequest(string bucket, string key)
        {
            Bucket = bucket;
            Key = key;
        }

        public string Bucket { get; }
        public string Key { get; }
        internal OnProgressCallback Progress { get; private set; }

        public void SetCosProgressCallback(OnProgressCallback progressCallback)
        {
            Progress = progressCallback;
        }
    }

    public class PutObjectRequest : ObjectRequest
    {
        public PutObjectRequest(string bucket, string key, string srcPath) : base(bucket, key)
        {
            SourcePath = srcPath;
        }

        internal string SourcePath { get; }
    }

    public class GetObjectRequest : ObjectRequest
    {
        public GetObjectRequest(string bucket, string key, string localDir, string localFileName) : base(bucket, key)
        {
            LocalDir = localDir;
            LocalFileName = localFileName;
        }

        internal string LocalDir { get; }
        internal string LocalFileName { get; }
    }

    public class HeadObjectRequest : ObjectRequest
    {
        public HeadObjectRequest(string bucket, string key) : base(bucket, key) { }
    }

    public class DeleteObjectRequest : ObjectRequest
    {
        public DeleteObjectRequest(string bucket, string key) : base(bucket, key) { }
    }

    public class PutObjectResult { }
    public class GetObjectResult { }
    public class HeadObjectResult { }
    public class DeleteObjectResult { }
}
