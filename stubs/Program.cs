// Stands in for the three servers LocoSim talks to: the shop (Shop.cs), the update feed
// (UpdateFeed.cs) and the report receiver (ReportReceiver.cs). One listener, on 127.0.0.1 only.
//
//   dotnet run --project stubs -- --port 5080 --version 1.2.3 [--page URL] [--reports FOLDER]
using System.Net;
using System.Text;
using System.Text.Json;

namespace LocoSim.Stubs;

static class Program
{
    static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--")) return Usage();
            options[args[i][2..]] = args[i + 1];
        }
        if (args.Length % 2 != 0 || !int.TryParse(options.GetValueOrDefault("port", "5080"), out var port))
            return Usage();

        var feed = new UpdateFeed(options.GetValueOrDefault("version", "1.0.0"), options.GetValueOrDefault("page"));
        var receiver = new ReportReceiver(options.GetValueOrDefault("reports",
            Path.Combine(Path.GetTempPath(), "locosim-reports")));

        using var listener = new HttpListener();
        var root = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(root);
        listener.Start();
        Console.WriteLine($"Listening on {root} (Ctrl+C stops)");
        Console.WriteLine($"  LOCOSIM_SHOP_URL={root}locosim/api/activate");
        Console.WriteLine($"  LOCOSIM_UPDATE_URL={root}locosim/downloads/version.json  (version {feed.Version})");
        Console.WriteLine($"  LOCOSIM_REPORT_URL={root}locosim/api/reports  (kept in {receiver.Folder})");

        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            var path = request.Url!.AbsolutePath;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            var (status, reply) = (request.HttpMethod, path) switch
            {
                ("POST", var p) when p.EndsWith("/api/activate") => Shop.Activate(body),
                ("POST", var p) when p.EndsWith("/api/check") => Shop.Check(body),
                ("GET", var p) when p.EndsWith("/version.json") => feed.Answer(),
                ("POST", var p) when p.EndsWith("/api/reports") => receiver.Take(body),
                _ => (404, new { ok = false, message = "Nothing here." }),
            };
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {path} ({body.Length} chars) -> {status}");

            var bytes = JsonSerializer.SerializeToUtf8Bytes<object>(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    static int Usage()
    {
        Console.Error.WriteLine("Usage: --port N --version X.Y.Z [--page URL] [--reports FOLDER]");
        return 2;
    }
}
