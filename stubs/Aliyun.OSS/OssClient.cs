// Stand-in for Aliyun.OSS's OssClient (the Aliyun.OSS package is not served). The endpoint names a
// local folder (a rooted path or a file:// URI): each bucket is a sub-folder and each object a file
// under it; multipart uploads keep their parts under "<folder>/.uploads/<uploadId>" until completed.
// Any other endpoint (a host name) is refused, so nothing leaves this machine.
using System.Net;
using System.Security.Cryptography;

namespace Aliyun.OSS
{
    public class OssClient
    {
        private readonly string root;

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
            root = ToLocalFolder(endpoint);
        }

        private static string ToLocalFolder(string endpoint)
        {
            if (!string.IsNullOrEmpty(endpoint))
            {
                if (endpoint.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    return new Uri(endpoint).LocalPath;
                if (Path.IsPathRooted(endpoint))
                    return endpoint;
            }
            throw new ArgumentException("This OSS stand-in keeps objects in a local folder: the endpoint must be a rooted folder path or a file:// URI, not '" + endpoint + "'.", nameof(endpoint));
        }

        private static string CheckName(string name, string what)
        {
            if (string.IsNullOrEmpty(name) || name.Replace('\\', '/').Split('/').Any(s => s == ".."))
                throw new ArgumentException("Invalid " + what + ": '" + name + "'.");
            return name;
        }

        private string ObjectPath(string bucket, string key)
        {
            return Path.Combine(root, CheckName(bucket, "bucket"), CheckName(key, "object key").Replace('/', Path.DirectorySeparatorChar));
        }

        private string UploadFolder(string uploadId)
        {
            string folder = Path.Combine(root, ".uploads", CheckName(uploadId, "upload id"));
            if (!Directory.Exists(folder))
                throw new InvalidOperationException("NoSuchUpload: the upload '" + uploadId + "' does not exist.");
            return folder;
        }

        private string ExistingObject(string bucket, string key)
        {
            string path = ObjectPath(bucket, key);
            if (!File.Exists(path))
                throw new FileNotFoundException("NoSuchKey: the object '" + key + "' does not exist in bucket '" + bucket + "'.", path);
            return path;
        }

        internal static string Md5Hex(byte[] data)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
        }

        public InitiateMultipartUploadResult InitiateMultipartUpload(InitiateMultipartUploadRequest request)
        {
            ObjectPath(request.BucketName, request.Key);
            string uploadId = Guid.NewGuid().ToString("N");
            string folder = Path.Combine(root, ".uploads", uploadId);
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "target"), new[] { request.BucketName, request.Key });
            return new InitiateMultipartUploadResult { UploadId = uploadId };
        }

        /// <summary>Stores up to PartSize bytes read from InputStream's current position as part PartNumber.</summary>
        public UploadPartResult UploadPart(UploadPartRequest request)
        {
            string folder = UploadFolder(request.UploadId);
            long want = request.PartSize ?? long.MaxValue;
            var data = new MemoryStream();
            var buffer = new byte[81920];
            while (want > 0)
            {
                int read = request.InputStream.Read(buffer, 0, (int)Math.Min(buffer.Length, want));
                if (read <= 0) break;
                data.Write(buffer, 0, read);
                want -= read;
            }
            byte[] bytes = data.ToArray();
            File.WriteAllBytes(Path.Combine(folder, request.PartNumber + ".part"), bytes);
            return new UploadPartResult { ETag = Md5Hex(bytes) };
        }

        /// <summary>Joins the listed parts in part-number order into the object; a part that is missing or whose ETag differs is refused.</summary>
        public CompleteMultipartUploadResult CompleteMultipartUpload(CompleteMultipartUploadRequest request)
        {
            string folder = UploadFolder(request.UploadId);
            string target = ObjectPath(request.BucketName, request.Key);
            var parts = request.PartETags.OrderBy(p => p.PartNumber).ToList();
            var datas = new List<byte[]>();
            foreach (var part in parts)
            {
                string partFile = Path.Combine(folder, part.PartNumber + ".part");
                if (!File.Exists(partFile))
                    throw new InvalidOperationException("InvalidPart: part " + part.PartNumber + " was not uploaded.");
                byte[] bytes = File.ReadAllBytes(partFile);
                if (!string.Equals(Md5Hex(bytes), part.ETag?.Trim('"'), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("InvalidPart: the ETag of part " + part.PartNumber + " does not match.");
                datas.Add(bytes);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                foreach (var bytes in datas)
                    output.Write(bytes, 0, bytes.Length);
            }
            Directory.Delete(folder, true);
            return new CompleteMultipartUploadResult { HttpStatusCode = HttpStatusCode.OK };
        }

        public void AbortMultipartUpload(AbortMultipartUploadRequest request)
        {
            Directory.Delete(UploadFolder(request.UploadId), true);
        }

        public PutObjectResult PutObject(PutObjectRequest request)
        {
            string target = ObjectPath(request.BucketName, request.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            long total = request.Content.CanSeek ? request.Content.Length - request.Content.Position : -1;
            long done = 0;
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = request.Content.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    request.OnProgress(done, total);
                }
            }
            return new PutObjectResult { HttpStatusCode = HttpStatusCode.OK };
        }

        /// <summary>Returns the object's bytes, or the inclusive byte range set with SetRange.</summary>
        public OssObject GetObject(GetObjectRequest request)
        {
            byte[] all = File.ReadAllBytes(ExistingObject(request.BucketName, request.Key));
            byte[] bytes = all;
            if (request.Range != null)
            {
                long begin = request.Range[0];
                long end = Math.Min(request.Range[1], all.LongLength - 1);
                if (begin < 0 || begin > end)
                    throw new InvalidOperationException("InvalidRange: " + request.Range[0] + "-" + request.Range[1] + " of " + all.LongLength + " bytes.");
                bytes = new byte[end - begin + 1];
                Array.Copy(all, begin, bytes, 0, bytes.LongLength);
            }
            return new OssObject { Content = new MemoryStream(bytes, false), ContentLength = bytes.LongLength };
        }

        public ObjectMetadata GetObjectMetadata(GetObjectMetadataRequest request)
        {
            return new ObjectMetadata { ContentLength = new FileInfo(ExistingObject(request.BucketName, request.Key)).Length };
        }

        public void DeleteObject(DeleteObjectRequest request)
        {
            string path = ObjectPath(request.BucketName, request.Key);
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
