/*
 * Checks the UI-automation document retrievers and the AutomationPath walker against a recorded
 * desktop instead of live windows. The constructor points the UIA_DESKTOP_FILE environment
 * variable at Data/desktop.json before any lookup. Each plugin test loads one plugin assembly into
 * a PluginHost and asks it for the document of a window picked by process name and handle. The
 * walker tests build AutomationPath objects straight from node rules and run them against the same
 * windows.
 */
using Finkit.ManicTime.Client.Host;
using ManicTime.Client.Plugins.WhatsApp;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Plugins.Common;
using Plugins.EdgeChromium;
using Plugins.FileExplorer;
using UIAComWrapper;

namespace Tests;

/// <summary>Runs against Data/desktop.json: Explorer windows 10 and 11, WhatsApp 20 and 21, Edge 30 (five panes) and 31 (four).</summary>
public class AutomationTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so this runs before each one. The variable is
    /// process-wide.
    /// </summary>
    public AutomationTests() =>
        Environment.SetEnvironmentVariable("UIA_DESKTOP_FILE", Path.Combine(AppContext.BaseDirectory, "Data", "desktop.json"));

    /// <summary>
    /// The plugin's assembly folder is the host's base directory, and both other folders are the
    /// system temp folder.
    /// </summary>
    private static PluginHost Load(Type plugin) => new(plugin.Assembly, AppContext.BaseDirectory, Path.GetTempPath(), Path.GetTempPath());

    /// <summary>
    /// The title is always empty here. The version becomes ProductMajorPart, and only the Edge test
    /// passes one (120).
    /// </summary>
    private static DocumentInfo Document(PluginHost host, string process, nint window, int? version = null) =>
        host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = "", WindowHandle = window, ProductMajorPart = version });

    [Fact]
    public void ExplorerWindowGivesItsFolder()
    {
        using var host = Load(typeof(FileExplorerRetriever));
        var document = Document(host, "explorer", 10);
        Assert.Equal(("/home/user/reports", "/home/user/reports", DocumentType.File), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        // Window 11 gives no document. The same handle 10 under another process name gives none
        // either, so the process name counts as well as the window.
        Assert.Null(Document(host, "explorer", 11));
        Assert.Null(Document(host, "notepad", 10));
    }

    [Fact]
    public void WhatsAppChatIsTheSelectedContact()
    {
        using var host = Load(typeof(WhatsAppRetriever));
        // The retriever is taken from the container so GetDocumentFromProcess can be called with a
        // bare handle.
        var retriever = host.Services.GetServices<IDocumentRetreiver>().OfType<WhatsAppRetriever>().Single();
        Assert.Equal("Alice", retriever.GetDocumentFromProcess(20).DocumentGroupName);
        // For window 21 a document still comes back, only without a group name, rather than null.
        Assert.Null(retriever.GetDocumentFromProcess(21).DocumentGroupName);
    }

    [Fact]
    public void EdgeStopsAtTheHiddenTablesAndTestsTheFivePanePath()
    {
        using var host = Load(typeof(EdgeChromium92UrlRetreiver));
        // The msedge lookup is expected to end in a TypeInitializationException, so the five-pane
        // rules are checked straight through EdgeChromiumAutomation below.
        Assert.Throws<TypeInitializationException>(() => Document(host, "msedge", 30, 120));
        Assert.Null(Document(host, "chrome", 30, 120));
        var automation = new EdgeChromium92UrlRetreiver.EdgeChromiumAutomation(host.Services.GetRequiredService<ILoggerFactory>());
        // Window 30 has five panes and matches, while 31 has four and does not, so the rules
        // depend on the five-pane layout.
        Assert.True(automation.TestRules(30));
        Assert.False(automation.TestRules(31));
    }

    private static AutomationPath Walk(bool searchAllBranches, params AutomationNodeRule[] rules) => new(rules, NullLogger.Instance, searchAllBranches);

    [Fact]
    public void WalkChecksTypeConditionAndEveryLevel()
    {
        // The path is a Window, then a Custom element whose AutomationId is MainWindow. Each of
        // the next three paths changes one thing (condition, control type or first level) and
        // fails, so every level's type and condition must hold.
        var chat = Walk(false, new(ControlType.Window), new(ControlType.Custom, e => e.Current.AutomationId == "MainWindow"));
        Assert.True(chat.TestPath(20));
        Assert.False(Walk(false, new(ControlType.Window), new(ControlType.Custom, e => e.Current.AutomationId == "Other")).TestPath(20));
        Assert.False(Walk(false, new(ControlType.Window), new(ControlType.List, e => e.Current.AutomationId == "MainWindow")).TestPath(20));
        Assert.False(Walk(false, new AutomationNodeRule(ControlType.Pane)).TestPath(20));
        // An unknown handle gives false and a null name rather than an exception.
        Assert.False(chat.TestPath(99));
        Assert.Null(chat.GetNameValue(99));

        // This path leads to the address box of Explorer window 10. Its value comes back as a file
        // URI only when all branches are searched, and a path ending on the Window itself gives no
        // URL.
        var address = new AutomationNodeRule[] { new(ControlType.Window), new(ControlType.Pane), new(ControlType.ToolBar), new(ControlType.Edit) };
        Assert.Equal(new Uri("file:///home/user/reports"), Walk(true, address).GetUrlValue(10));
        Assert.Null(Walk(false, address).GetUrlValue(10));
        Assert.Null(Walk(true, address).GetUrlValue(11));
        Assert.Null(Walk(false, new AutomationNodeRule(ControlType.Window)).GetUrlValue(10));
    }
}
