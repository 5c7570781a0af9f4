using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlbeDor.WebCore.Tests
{
    /// <summary>
    /// The app server's file calls on loopback: account settings, the OSS client settings (whose
    /// endpoint is a local folder), and the file records that an upload saves and a download reads.
    /// </summary>
    public sealed class AppServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, JObject> stores = new ConcurrentDictionary<string, JObject>();
        private readonly string ossFolder;
        private readonly string lockUserId;

        public AppServer(string ossFolder, string lockUserId)
        {
            this.ossFolder = ossFolder;
            this.lockUserId = lockUserId;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Site = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Site + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public string Site { get; }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JObject reply = Answer(context.Request.Url.AbsolutePath.ToLowerInvariant(), context.Request.QueryString, body);
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static JObject Succ(JToken data) => new JObject { ["IsSucc"] = true, ["Data"] = data };

        private JObject Answer(string path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            switch (path)
            {
                case "/api/modelmanage/getsysaccountconfig":
                    return Succ(new JObject { ["value"] = query["config"] == "FileAllowedExtensions" ? ".bin,.dwg" : "true" });
                case "/api/ossfile/getossclientinfo":
                    var oss = new JObject { ["OssRoot"] = "files", ["AccessKeyId"] = "id", ["AccessKeySecret"] = "secret", ["Bucket"] = "bucket", ["OssEndpoint"] = ossFolder };
                    return Succ(new JObject { ["value"] = oss.ToString(Formatting.None) });
                case "/api/upload/saveuploadfile":
                    return Succ(JObject.Parse(body)["file"]);
                case "/api/fileop/createfile":
                    var store = JObject.Parse(body);
                    stores[(string)store["id"]] = store;
                    return Succ(new JObject());
                case "/api/fileop/readstore":
                    return stores.TryGetValue(query["storeId"], out var found)
                        ? Succ(found)
                        : new JObject { ["IsSucc"] = false, ["Error"] = new JObject { ["Message"] = "file does not exist" } };
                case "/api/designfile/readbystoreid":
                    return Succ(new JObject { ["lockId"] = lockUserId });
                default:
                    return new JObject { ["IsSucc"] = false, ["Error"] = new JObject { ["Message"] = "no route " + path } };
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
