// Stand-in of the client's API server (not the real server): the command line that starts it.
// mono ApiServer.exe --port 5080 --library /path/to/library --account user@example.com [--qq-groups 123,456]
namespace ApiServer;

public static class Program
{
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            options[args[i].TrimStart('-')] = args[i + 1];
        }

        if (!options.TryGetValue("port", out var portText) || !int.TryParse(portText, out var port) ||
            !options.TryGetValue("library", out var library) || !options.TryGetValue("account", out var account))
        {
            Console.Error.WriteLine("usage: ApiServer.exe --port <port> --library <folder> --account <account> [--qq-groups <g1,g2>]");
            return 2;
        }

        var groups = options.TryGetValue("qq-groups", out var groupText)
            ? groupText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            : Array.Empty<string>();

        using var server = new StandInServer(port, library, account, groups, Console.Out);
        server.Start();
        Console.Out.WriteLine("listening on " + server.BaseUrl + " (Ctrl+C to stop)");

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
        return 0;
    }
}
