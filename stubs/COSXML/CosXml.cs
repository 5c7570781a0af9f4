// Stand-in for Tencent COSXML's CosXml, CosXmlServer and CosXmlConfig (the COSXML package is not
// served). Objects are kept as files under "<root>/<region>/<bucket>/<key>", where <root> is the
// folder given by the COSXML_LOCAL_ROOT environment setting (default: "cosxml" in the temp folder);
// nothing is sent to a host.
using COSXML.Auth;
using COSXML.Callback;
using COSXML.Model.Object;

namespace COSXML
{
    public sealed class CosXmlConfig
    {
        private CosXmlConfig(string region)
        {
            Region = region;
        }

        public string Region { get; }

        public sealed class Builder
        {
            private string region;

            public Builder IsHttps(bool isHttps)
            {
                return this;
            }

            public Builder SetRegion(string region)
            {
                this.region = region;
                return this;
            }

            public Builder SetDebugLog(bool debugLog)
            {
                return this;
            }

            public CosXmlConfig Build()
            {
                return new CosXmlConfig(region);
            }
        }
    }

    public interface CosXml
    {
        PutObjectResult PutObject(PutObjectRequest request);
        GetObjectResult GetObject(GetObjectRequest request);
        HeadObjectResult HeadObject(HeadObjectRequest request);
        DeleteObjectResult DeleteObject(DeleteObjectRequest request);
    }

    public class CosXmlServer : CosXml
    {
        private readonly string regionFolder;

        public CosXmlServer(CosXmlConfig config, QCloudCredentialProvider credentialProvider)
        {
            string root = Environment.GetEnvironmentVariable("COSXML_LOCAL_ROOT");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "cosxml");
            regionFolder = Path.Combine(root, CheckName(config.Region, "region"));
        }

        private static string CheckName(string name, string what)
        {
            if (string.IsNullOrEmpty(name) || name.Replace('\\', '/').Split('/').Any(s => s == ".."))
                throw new ArgumentException("Invalid " + what + ": '" + name + "'.");
            return name;
        }

        private string ObjectPath(ObjectRequest request)
        {
            return Path.Combine(regionFolder, CheckName(request.Bucket, "bucket"), CheckName(request.Key, "object key").TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        private string ExistingObject(ObjectRequest request)
        {
            string path = ObjectPath(request);
            if (!File.Exists(path))
                throw new FileNotFoundException("NoSuchKey: the object '" + request.Key + "' does not exist in bucket '" + request.Bucket + "'.", path);
            return path;
        }

        private static void Copy(string source, string target, OnProgressCallback progress)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var input = File.OpenRead(source))
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                long total = input.Length, done = 0;
                var buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    progress?.Invoke(done, total);
                }
            }
        }

        public PutObjectResult PutObject(PutObjectRequest request)
        {
            Copy(request.SourcePath, ObjectPath(request), request.Progress);
            return new PutObjectResult();
        }

        public GetObjectResult GetObject(GetObjectRequest request)
        {
            Copy(ExistingObject(request), Path.Combine(request.LocalDir, request.LocalFileName), request.Progress);
            return new GetObjectResult();
        }

        public HeadObjectResult HeadObject(HeadObjectRequest request)
        {
            ExistingObject(request);
            return new HeadObjectResult();
        }

        public DeleteObjectResult DeleteObject(DeleteObjectRequest request)
        {
            string path = ObjectPath(request);
            if (File.Exists(path))
                File.Delete(path);
            return new DeleteObjectResult();
        }
    }
}
