// Stand-in for Fernwood's AutoTicket and Ratchet web services, which can't be reached here: one small
// HTTP server on this machine's loopback. Usage: FernwoodServices <port> [releases.json]
//   POST /api/tickets       an AutoTicket error report: kept as a line in tickets.log, and printed
//   GET  /api/ratchet/check?version=v   the latest release from the releases file, and whether a ratchet
//                           of v's family (major.minor) shipped past v
//   POST /api/ratchet/add   Add to Ratchet: kept as a line in ratchet-adds.log, and printed
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var releasesFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "releases.json");
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Fernwood services stand-in on http://127.0.0.1:{port}/ (releases: {releasesFile})");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    var body = (await reader.ReadToEndAsync()).Replace("\r", " ").Replace("\n", " ");
    var (status, answer) = (request.HttpMethod, request.Url!.AbsolutePath) switch
    {
        ("POST", "/api/tickets") => Keep("tickets.log", body),
        ("POST", "/api/ratchet/add") => Keep("ratchet-adds.log", body),
        ("GET", "/api/ratchet/check") => Check(request.QueryString["version"]),
        _ => (404, "{}"),
    };
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    var bytes = Encoding.UTF8.GetBytes(answer);
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

(int, string) Keep(string file, string line)
{
    File.AppendAllText(file, line + Environment.NewLine);
    Console.WriteLine($"{file}: {line}");
    return (200, "{}");
}

(int, string) Check(string? asked)
{
    if (!Version.TryParse(asked, out var version)) return (400, "{}");
    var releases = JsonNode.Parse(File.ReadAllText(releasesFile))!;
    var ratchet = releases["ratchets"]!.AsArray().Select(r => Version.Parse((string)r!))
        .Any(r => r.Major == version.Major && r.Minor == version.Minor && r > version);
    Console.WriteLine($"check: version {asked}");
    return (200, JsonSerializer.Serialize(new
    {
        latest = (string?)releases["latest"],
        downloadUrl = (string?)releases["downloadUrl"],
        releaseNotesUrl = (string?)releases["releaseNotesUrl"],
        ratchet,
    }));
}
