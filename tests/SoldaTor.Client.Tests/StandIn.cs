using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ApiServer;

/// <summary>Starts the stand-in API server on a free loopback port; codes it "sends" are read from its log.</summary>
static class StandIn
{
    public static StandInServer Start(string libraryRoot, string account, StringWriter log)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new StandInServer(port, libraryRoot, account, new string[0], log);
        server.Start();
        return server;
    }

    /// <summary>The last code the server logged for this prefix, e.g. "captcha 123" or "mail to a@b: register".</summary>
    public static string LastCode(StringWriter log, string prefix) =>
        Regex.Matches(log.ToString(), Regex.Escape(prefix) + ":? (?:code )?(\\d+)").Cast<Match>().Last().Groups[1].Value;
}
