// The example: does the host program's part from the command line, one subcommand per job.
//   example <command> --plugin NAME [--content DIR] [--data DIR] [--assembly-dir DIR] [--set KEY=VALUE]... [options]
using System.Reflection;
using Finkit.ManicTime.Client.Host;
using ManicTime.Client.Plugins.WhatsApp;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Plugins.EdgeChromium;

var command = args.Length > 0 ? args[0] : "";
var options = new List<KeyValuePair<string, string>>();
for (var i = 1; i + 1 < args.Length; i += 2)
    options.Add(new(args[i].TrimStart('-'), args[i + 1]));
string Option(string name, string fallback = null) => options.LastOrDefault(o => o.Key == name).Value ?? fallback;

var assembly = Assembly.Load(Option("plugin", "CustomTitle"));
var work = Path.Combine(Path.GetTempPath(), "plugins-example");
using var host = new PluginHost(assembly,
    Option("assembly-dir", Path.GetDirectoryName(assembly.Location)),
    Option("content", Path.Combine(work, "content")),
    Option("data", Path.Combine(work, "data")));
foreach (var setting in options.Where(o => o.Key == "set"))
    Set(setting.Value);

switch (command)
{
    case "document" when Option("process") != null:
        try
        {
            PrintDocument(Option("process"), Option("title", ""), Option("pid"), Option("hwnd"), Option("version"));
        }
        catch (Exception e)
        {
            Console.WriteLine($"{Option("process")}: stopped at {e.GetType().Name}: {e.Message}");
            return 1;
        }
        break;
    case "document":
        // Without --process, each line of standard input is "PROCESS<TAB>TITLE[<TAB>PID[<TAB>HWND[<TAB>VERSION]]]"
        // or "set<TAB>KEY=VALUE", answered in turn while the plug-in stays loaded.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            var c = line.Split('\t').Concat(new string[4]).ToArray();
            if (c[0] == "set")
                Set(c[1]);
            else if (c[0].Length > 0)
                PrintDocument(c[0], c[1] ?? "", c[2], c[3], c[4]);
        }
        break;
    case "whatsapp-chat":
        var chat = host.Services.GetServices<IDocumentRetreiver>().OfType<WhatsAppRetriever>().Single()
            .GetDocumentFromProcess(nint.Parse(Option("hwnd")));
        Console.WriteLine($"window {Option("hwnd")}: group {(chat.DocumentGroupName == null ? "(none)" : $"\"{chat.DocumentGroupName}\"")}");
        break;
    case "edge-rules":
        var automation = new EdgeChromium92UrlRetreiver.EdgeChromiumAutomation(host.Services.GetRequiredService<ILoggerFactory>());
        Console.WriteLine($"window {Option("hwnd")}: five-pane path {(automation.TestRules(nint.Parse(Option("hwnd"))) ? "matches" : "does not match")}");
        break;
    default:
        Console.Error.WriteLine("commands: document, whatsapp-chat, edge-rules");
        return 2;
}
return 0;

void Set(string keyValue)
{
    var (key, value) = (keyValue[..keyValue.IndexOf('=')], keyValue[(keyValue.IndexOf('=') + 1)..]);
    host.Settings.Set(key, bool.TryParse(value, out var flag) ? flag : value);
    Console.WriteLine($"set {key} = {value}");
}

void PrintDocument(string process, string title, string pid, string hwnd, string version)
{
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
