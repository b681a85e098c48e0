// The example: does the host program's part from the command line, one subcommand per job.
//   example <command> --plugin NAME [--content DIR] [--data DIR] [--assembly-dir DIR] [--set KEY=VALUE]... [options]
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Host;
using ManicTime.Client.Plugins.WhatsApp;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Plugins.EdgeChromium;

// Parses a subcommand and "--name value" pairs, then loads the named plug-in assembly into a
// PluginHost with content, data and assembly directories and the starting settings. It then runs
// one job against that host: resolving documents for windows, probing the WhatsApp or Edge
// retrievers, listing registrations, loading or fetching activities from timelines built from JSON
// files, importing Exchange events, or listing Outlook folders. Everything is written to standard
// output. The exit code is 0 on success, 1 when an exception stopped the job and 2 for an unknown
// command. The local functions below share the captured host and options.
var command = args.Length > 0 ? args[0] : "";
var options = new List<KeyValuePair<string, string>>();
// Arguments after the command are read two at a time, with leading dashes trimmed, so "--from
// 20261216" becomes ("from", "20261216"). Every name must be followed by a value, and a trailing
// argument without one is dropped.
for (var i = 1; i + 1 < args.Length; i += 2)
    options.Add(new(args[i].TrimStart('-'), args[i + 1]));
// The last occurrence of a name wins. A name never given yields a default pair whose null Value
// falls through to the fallback. Repeatable options (set, timeline) are read by filtering options
// directly instead.
string Option(string name, string fallback = null) => options.LastOrDefault(o => o.Key == name).Value ?? fallback;

// The plug-in is loaded by assembly name, so it must be resolvable from the application's probing
// paths. The assembly directory defaults to the folder it was loaded from.
var assembly = Assembly.Load(Option("plugin", "CustomTitle"));
var work = Path.Combine(Path.GetTempPath(), "plugins-example");
// Every --set is parsed here and handed to the host before the plug-in starts, then echoed.
// Settings changed later go through Set.
var startSettings = options.Where(o => o.Key == "set").Select(o => Setting(o.Value)).ToList();
// Disposed when the top-level statements end, including on the early returns of 1 and 2.
using var host = new PluginHost(assembly,
    Path.GetFullPath(Option("assembly-dir", Path.GetDirectoryName(assembly.Location))),
    Path.GetFullPath(Option("content", Path.Combine(work, "content"))),
    Path.GetFullPath(Option("data", Path.Combine(work, "data"))),
    startSettings);
foreach (var (key, value) in startSettings)
    Console.WriteLine($"set {key} = {value}");

try
{
    switch (command)
    {
        // This guarded label must stay ahead of the plain "document" label, because a switch takes
        // the first label that matches.
        case "document" when Option("process") != null:
            PrintDocument(Option("process"), Option("title", ""), Option("pid"), Option("hwnd"), Option("version"));
            break;
        case "document":
            // Without --process, each line of standard input is "PROCESS<TAB>TITLE[<TAB>PID[<TAB>HWND[<TAB>VERSION]]]"
            // or "set<TAB>KEY=VALUE", answered in turn while the plug-in stays loaded.
            for (string line; (line = Console.ReadLine()) != null;)
            {
                // Four nulls are appended so that c[1] to c[4] always exist: "notepad" gives
                // ["notepad", null, null, null, null], and the missing PID, HWND and VERSION reach
                // PrintDocument as null. Empty lines are skipped. A "set" line needs KEY=VALUE in
                // its second field.
                var c = line.Split('\t').Concat(new string[4]).ToArray();
                if (c[0] == "set")
                    Set(c[1]);
                else if (c[0].Length > 0)
                    PrintDocument(c[0], c[1] ?? "", c[2], c[3], c[4]);
            }
            break;
        case "whatsapp-chat":
            // Single requires exactly one WhatsAppRetriever among the registered
            // IDocumentRetreiver services; none or several throw, and the catch turns that into
            // exit code 1. --hwnd must be a decimal integer.
            var chat = host.Services.GetServices<IDocumentRetreiver>().OfType<WhatsAppRetriever>().Single()
                .GetDocumentFromProcess(nint.Parse(Option("hwnd")));
            Console.WriteLine($"window {Option("hwnd")}: group {(chat.DocumentGroupName == null ? "(none)" : $"\"{chat.DocumentGroupName}\"")}");
            break;
        case "edge-rules":
            // The automation is constructed here with the host's logger factory instead of being
            // resolved from the services.
            var automation = new EdgeChromium92UrlRetreiver.EdgeChromiumAutomation(host.Services.GetRequiredService<ILoggerFactory>());
            Console.WriteLine($"window {Option("hwnd")}: five-pane path {(automation.TestRules(nint.Parse(Option("hwnd"))) ? "matches" : "does not match")}");
            break;
        case "load":
            PrintRegistrations();
            break;
        case "day":
            // --to is an inclusive day and defaults to --from, so adding one day gives an
            // exclusive end. For example, --from 20261216 alone loads from 2026-12-16 00:00 up to
            // 2026-12-17 00:00.
            LoadDay(Timelines(), Date(Option("from")), Date(Option("to") ?? Option("from")).AddDays(1));
            break;
        case "fetch":
            // Unlike day, fetch hands the fetcher day numbers, converted by DayNumber from the
            // same --from/--to pair, and prints whatever each timeline's enumeration yields.
            foreach (var timeline in Timelines())
                foreach (var activity in host.ActivityFetcher.Enumerate(timeline, DayNumber(Option("from")), DayNumber(Option("to") ?? Option("from"))))
                    PrintActivity(activity);
            break;
        case "import":
            // The host keeps legacy passwords encrypted; here they are stored as they are.
            foreach (var timeline in Timelines().Cast<ExchangeCalendarTimeline>())
                PrintActivities(ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new SingleGroupActivity(),
                    Date(Option("from")), Date(Option("to") ?? Option("from")).AddDays(1),
                    host.Services.GetRequiredService<Office365CalendarService>(), password => password, TimeSpan.Zero));
            // After the import, this prints the timelines the plug-in passed to the host's message
            // client for saving, with the token and expiry stored on each.
            foreach (var saved in host.MessageClient.Saved.Cast<ExchangeCalendarTimeline>())
                Console.WriteLine($"saved timeline {saved.DisplayName}: token {saved.AccessToken}, valid until {saved.ValidUntilUtc}, timestamp {saved.Timestamp}");
            break;
        case "outlook-folders":
            foreach (var folder in OutlookCalendarImporter.GetAllCalendarFolders())
                Console.WriteLine($"{folder.Name} ({folder.Id})");
            break;
        default:
            Console.Error.WriteLine("commands: document, whatsapp-chat, edge-rules, load, day, fetch, import, outlook-folders");
            return 2;
    }
}
catch (Exception e)
{
    // Only one level of inner exception is reported; deeper causes are not printed.
    Console.WriteLine($"stopped at {e.GetType().Name}: {e.Message}" + (e.InnerException == null ? "" : $" ({e.InnerException.GetType().Name}: {e.InnerException.Message})"));
    return 1;
}
return 0;

// Dates must be exactly yyyyMMdd, whatever the machine's culture. A missing option passes null,
// which throws and ends the command with exit code 1.
static DateTime Date(string date) => DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture);

// The host numbers days from DateTime.MinValue.
static int DayNumber(string date) => (Date(date) - DateTime.MinValue).Days;

// Splits at the first '=', so "a=b=c" gives key "a" and value "b=c", and the text must contain
// '='. A value that bool.TryParse accepts, such as "true" or "False", becomes a bool. Everything
// else, numbers included, stays a string.
static KeyValuePair<string, object> Setting(string keyValue)
{
    var (key, value) = (keyValue[..keyValue.IndexOf('=')], keyValue[(keyValue.IndexOf('=') + 1)..]);
    return new(key, bool.TryParse(value, out var flag) ? flag : value);
}

// Timelines as the host keeps them, one JSON file each (--timeline, repeatable): "DisplayName" and
// "TimelineKey" are the host's own fields; every other member goes into the timeline's properties
// (a string, a number, true/false, or an array of strings or of numbers).
List<Timeline> Timelines()
{
    var timelines = new List<Timeline>();
    foreach (var file in options.Where(o => o.Key == "timeline").Select(o => o.Value))
    {
        // Every file makes a timeline from the plug-in's only timeline factory; Single throws
        // unless exactly one is registered.
        var timeline = host.CreateTimeline(host.Registry.TimelineFactories.Keys.Single());
        foreach (var member in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
        {
            var value = member.Value;
            if (member.Name == "DisplayName")
                timeline.DisplayName = value.GetString();
            else if (member.Name == "TimelineKey")
                timeline.TimelineKey = value.GetString();
            else
                timeline.Properties[member.Name] = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number => value.GetInt32(),
                    JsonValueKind.Array when value.EnumerateArray().All(v => v.ValueKind == JsonValueKind.Number) => value.EnumerateArray().Select(v => v.GetInt32()).ToArray(),
                    JsonValueKind.Array => value.EnumerateArray().Select(v => v.GetString()).ToArray(),
                    _ => value.GetBoolean()
                };
        }
        // The host hands a signed-in timeline's credentials to the plug-in's shared credentials.
        if (timeline is ExchangeCalendarTimeline { AccessToken: not null } exchange)
            host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(exchange);
        timelines.Add(timeline);
    }
    return timelines;
}

// Starts one asynchronous load for all timelines and blocks for up to 60 seconds. It returns once
// the callback has reported every timeline or has delivered an empty result.
void LoadDay(List<Timeline> timelines, DateTime from, DateTime to)
{
    if (timelines.Count == 0)
    {
        Console.WriteLine("no timelines to load (--timeline)");
        return;
    }
    var pending = new HashSet<Timeline>(timelines);
    var done = new ManualResetEventSlim();
    // Each timeline is passed with a null state object. The callback may run several times, on
    // other threads, each time with results for some of the timelines, so the output and the
    // pending set are guarded by one lock.
    host.DayViewLoader.BeginLoad(timelines.ToDictionary(t => t, t => (object)null), from, to, (results, error) =>
    {
        lock (pending)
        {
            if (results.Count == 0)
                Console.WriteLine($"no result: {error?.GetType().Name}: {error?.Message}");
            foreach (var (timeline, result) in results)
            {
                Console.WriteLine($"timeline {timeline.DisplayName}: " + (result != null ? $"{result.Activities.Length} activities"
                    : error != null ? $"{error.GetType().Name}: {error.Message}" : "no result"));
                if (result != null)
                    PrintActivities(result.Activities);
                pending.Remove(timeline);
            }
            // An empty result set counts as the end of the load, so a failure without per-timeline
            // results releases the wait at once instead of running into the timeout.
            if (pending.Count == 0 || results.Count == 0)
                done.Set();
        }
    });
    // The wait is bounded, so a callback that never completes ends the command with "timed out"
    // instead of hanging.
    if (!done.Wait(TimeSpan.FromSeconds(60)))
        Console.WriteLine("timed out");
}

void PrintActivities(IEnumerable<Activity> activities)
{
    foreach (var activity in activities)
        PrintActivity(activity);
}

// A missing group prints an empty name and colour. The colour is written as six hexadecimal
// digits, and only inactive activities are marked.
void PrintActivity(Activity activity) =>
    Console.WriteLine($"  {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} {activity.DisplayName}" +
        $" [group {activity.Group?.DisplayName}, colour {activity.Group?.Color:X6}]{(activity.IsActive ? "" : " inactive")}");

// Lists what the plug-in registered with the host. Each timeline factory and each entity factory
// is invoked once, to show the concrete type it makes.
void PrintRegistrations()
{
    foreach (var plugin in host.Plugins)
        Console.WriteLine($"plug-in: {plugin.GetType().Name}");
    foreach (var type in host.Registry.TimelineTypes.Values)
        Console.WriteLine($"timeline type: {type.Name}, default name {type.GetDefaultDisplayName?.Invoke()}, data sources [{string.Join(", ", type.DataSources)}], login required: {type.IsLoginRequired?.Invoke()}");
    foreach (var name in host.Registry.TimelineFactories.Keys)
    {
        var timeline = host.CreateTimeline(name);
        // A factory name without a matching timeline type, or a type without GetStartTime, gives
        // null and prints "(unknown)".
        var start = host.Registry.TimelineTypes.GetValueOrDefault(name)?.GetStartTime?.Invoke(timeline);
        Console.WriteLine($"timeline factory: {name} makes {timeline.GetType().Name}, default display name {timeline.DefaultDisplayName}, data starts {start?.ToString() ?? "(unknown)"}");
    }
    foreach (var (name, create) in host.Registry.EntityFactories)
        Console.WriteLine($"entity factory: {name} makes {create().GetType().Name}");
    foreach (var name in host.Registry.SourceTypes.Keys)
        Console.WriteLine($"source type: {name}");
    foreach (var name in host.Registry.AddTimelineViewModelFactories.Keys)
        Console.WriteLine($"wizard factory: {name}");
    foreach (var (name, loader) in host.Registry.DayViewLoaders)
        Console.WriteLine($"day view loader: {name} -> {loader.GetType().Name}");
    foreach (var (name, fetcher) in host.Registry.ActivityFetchers)
        Console.WriteLine($"activity fetcher: {name} -> {fetcher.GetType().Name}");
    // Each configured service is resolved through the container, so a registration that cannot be
    // built throws here.
    foreach (var service in host.ConfiguredServices)
        Console.WriteLine($"service: {service.Name} resolves to {host.Services.GetRequiredService(service).GetType().Name}");
}

// Changes a setting while the plug-in stays loaded. It is used by "set" lines on standard input
// and parses its text the same way as --set.
void Set(string keyValue)
{
    var (key, value) = Setting(keyValue);
    host.Settings.Set(key, value);
    Console.WriteLine($"set {key} = {value}");
}

void PrintDocument(string process, string title, string pid, string hwnd, string version)
{
    // A PID that is missing or not a number falls back to this process's own id. A missing or
    // invalid window handle becomes 0 and a missing or invalid product version becomes null.
    var document = host.GetDocument(new ApplicationInfo
    {
        ProcessName = process,
        WindowTitle = title,
        ProcessId = int.TryParse(pid, out var p) ? p : Environment.ProcessId,
        WindowHandle = nint.TryParse(hwnd, out var h) ? h : 0,
        ProductMajorPart = int.TryParse(version, out var v) ? v : null
    });
    Console.WriteLine(document == null
        ? $"{process} \"{title}\": no document"
        : $"{process} \"{title}\": group \"{document.DocumentGroupName}\", name \"{document.DocumentName}\", type {document.DocumentType}");
}
