// Stand-in of the calendar endpoints of the online calendar service, served on 127.0.0.1 from a JSON file:
//   { "token": "<the bearer token it takes>", "timeZone": "<the mailbox's time zone>", "pageSize": 10,
//     "calendars": [ { "id": "...", "name": "...", "hexColor": "#RRGGBB", "isDefaultCalendar": true,
//                      "events": [ { "id": "...", "subject": "...", "location": { "displayName": "..." },
//                                    "categories": [ "..." ], "isAllDay": false,
//                                    "start": { "dateTime": "2026-12-16T09:00:00", "timeZone": "UTC" },
//                                    "end": { "dateTime": "2026-12-16T10:00:00", "timeZone": "UTC" } } ] } ] }
// Endpoints under /v1.0/: me/calendars, me/calendars/{id}/calendarView?startDateTime=&endDateTime= (the events
// that overlap the range), me/mailboxSettings/timeZone. Lists come in pages of pageSize, each naming the next
// in "@odata.nextLink". A request without the file's token gets 401.
//   dotnet run --project stubs/GraphServer -- FILE [PORT]
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace GraphServer;

public sealed class GraphServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _file;

    public GraphServer(string file, int port = 0)
    {
        _file = file;
        port = port == 0 ? FreePort() : port;
        BaseAddress = $"http://127.0.0.1:{port}/v1.0/";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Serve();
    }

    /// <summary>The address to point the calendar API at.</summary>
    public string BaseAddress { get; }

    public static void Main(string[] args)
    {
        using var server = new GraphServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine(server.BaseAddress);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            var (status, body) = Answer(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "{}");
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, JsonNode) Answer(HttpListenerRequest request)
    {
        var data = JsonNode.Parse(File.ReadAllText(_file))!;
        if (request.Headers["Authorization"] != "Bearer " + (string)data["token"])
            return (401, new JsonObject { ["error"] = new JsonObject { ["code"] = "InvalidAuthenticationToken" } });

        var path = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
        var calendars = data["calendars"]!.AsArray();
        switch (path)
        {
            case ["me", "mailboxSettings", "timeZone"]:
                return (200, new JsonObject { ["value"] = (string)data["timeZone"] });
            case ["me", "calendars"]:
                return (200, Page(request, calendars.Select(c => Without(c!, "events"))));
            case ["me", "calendars", var id, "calendarView"]:
                var calendar = calendars.FirstOrDefault(c => (string)c!["id"] == Uri.UnescapeDataString(id));
                if (calendar == null)
                    return (404, new JsonObject { ["error"] = new JsonObject { ["code"] = "ErrorItemNotFound" } });
                var from = ParseUtc(request.QueryString["startDateTime"]);
                var to = ParseUtc(request.QueryString["endDateTime"]);
                // Events are returned with the times and zones they are stored in. The Prefer
                // header is ignored; the real service uses it to convert times to a requested
                // zone, and converts them to UTC when it is absent.
                return (200, Page(request, calendar["events"]!.AsArray().Where(e => Utc(e!["start"]!) < to && Utc(e!["end"]!) > from)));
            default:
                return (404, null);
        }

        JsonNode Page(HttpListenerRequest request, IEnumerable<JsonNode> items)
        {
            var pageSize = (int?)data["pageSize"] ?? 10;
            var skip = int.Parse(request.QueryString["$skip"] ?? "0", CultureInfo.InvariantCulture);
            var all = items.ToList();
            var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(pageSize).Select(i => i.DeepClone()).ToArray()) };
            if (skip + pageSize < all.Count)
            {
                var query = System.Web.HttpUtility.ParseQueryString(request.Url!.Query);
                query["$skip"] = (skip + pageSize).ToString(CultureInfo.InvariantCulture);
                page["@odata.nextLink"] = new UriBuilder(request.Url) { Query = query.ToString() }.Uri.AbsoluteUri;
            }
            return page;
        }
    }

    private static JsonNode Without(JsonNode node, string property)
    {
        var copy = node.DeepClone().AsObject();
        copy.Remove(property);
        return copy;
    }

    private static DateTime ParseUtc(string time) =>
        DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static DateTime Utc(JsonNode time) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(DateTime.Parse((string)time["dateTime"]!, CultureInfo.InvariantCulture), DateTimeKind.Unspecified),
            TimeZoneInfo.FindSystemTimeZoneById((string)time["timeZone"] ?? "UTC"));
}
