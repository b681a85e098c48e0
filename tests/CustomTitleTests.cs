/*
 * Drives the custom-title plugin through a PluginHost whose assembly, content and data folders lie
 * in a fresh temporary directory for each test. Starting the host writes the default rule file
 * content/CustomTitles.txt and migrates an older data/ApplicationTitleRules.json. Rules are
 * tab-separated lines of process name and title pattern, read from that file and from
 * asm/CommonCustomTitles.txt, and reread when the file changes. With the jump-list setting on, the
 * file name from a title is widened to the newest matching path in the recent-files list.
 */
using Finkit.ManicTime.Client.Host;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests : IDisposable
{
    private readonly TempDir _dir = new();
    /// <summary>
    /// Starts and disposes a host on this test's folders only to get the defaults written, then
    /// returns them. Each read starts a new host.
    /// </summary>
    private string DefaultText
    {
        get
        {
            using var host = Load();
            return File.ReadAllText(_dir["content/CustomTitles.txt"]);
        }
    }

    private PluginHost Load(params KeyValuePair<string, object>[] settings) =>
        new(typeof(CustomTitlePlugin).Assembly, _dir["asm"], _dir["content"], _dir["data"], settings);

    /// <summary>
    /// Gives null when the host finds no document for the window.
    /// </summary>
    private static string Name(PluginHost host, string process, string title, nint window = 1) =>
        host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, WindowHandle = window, ProcessId = 1 })?.DocumentName;

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void StartWritesDefaultRulesAndFollowsTheJumpListSetting()
    {
        using var host = Load();
        Assert.StartsWith("#", File.ReadAllText(_dir["content/CustomTitles.txt"]));
        var jumpList = host.Services.GetRequiredService<JumpListRecentFileRetriever>();
        // The jump-list retriever starts off and follows the setting at once, without a restart.
        Assert.False(jumpList.IsEnabled);
        host.Settings.Set(PluginConstants.JumpListPluginEnabledSettingKey, true);
        Assert.True(jumpList.IsEnabled);
    }

    /// <summary>
    /// Each case is (old file is the defaults, new file, old file kept, expected new text). Default
    /// old rules with no new file leave just the defaults. Custom old rules move into a missing or
    /// still-default new file, and the old file goes. A customised new file is left as it is, and
    /// the old file stays. A null expected text stands for the defaults.
    /// </summary>
    [Theory]
    [InlineData(true, null, false, null)]
    [InlineData(false, null, false, "old")]
    [InlineData(false, "default", false, "old")]
    [InlineData(false, "custom", true, "custom")]
    public void StartMigratesOldRules(bool oldIsDefault, string? newFile, bool oldStays, string? expectedNew)
    {
        // This is read first because reading it starts a host that writes the defaults. That write
        // is then undone, so each case starts from only its own files.
        var defaultText = DefaultText;
        File.Delete(_dir["content/CustomTitles.txt"]);
        _dir.Write("data/ApplicationTitleRules.json", oldIsDefault ? defaultText : "old");
        if (newFile != null)
            _dir.Write("content/CustomTitles.txt", newFile == "default" ? defaultText : newFile);
        // Starting the host is enough to run the migration.
        Load().Dispose();
        Assert.Equal(oldStays, File.Exists(_dir["data/ApplicationTitleRules.json"]));
        Assert.Equal(expectedNew ?? defaultText, File.ReadAllText(_dir["content/CustomTitles.txt"]));
    }

    [Fact]
    public void DocumentComesFromLocalAndCommonRules()
    {
        // The notepad rule has only a title pattern, and its capture becomes both group and name.
        // The winword rule adds two columns, and its last, [$1], shapes the name: plan.docx - Word
        // becomes [plan.docx], even for the process name WINWORD.
        _dir.Write("content/CustomTitles.txt", "notepad\t(.*) - Notepad\nwinword\t(.*) - Word\t(.*) - Word\t[$1]\n");
        // Rules from the assembly folder apply alongside the local ones.
        _dir.Write("asm/CommonCustomTitles.txt", "excel\t(.*) - Excel\n");
        using var host = Load();
        var document = host.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "notes.txt - Notepad", WindowHandle = 1 });
        Assert.Equal(("notes.txt", "notes.txt", DocumentType.File), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        Assert.Equal("[plan.docx]", Name(host, "WINWORD", "plan.docx - Word", 2));
        Assert.Equal("sum.xlsx", Name(host, "excel", "sum.xlsx - Excel", 3));
        Assert.Null(Name(host, "calc", "Calculator", 4));
    }

    [Fact]
    public void RulesSkipCommentsAndRulesThatGiveNothing()
    {
        // A line starting with #, a line with no pattern and a rule whose pattern finds no x in
        // the title are all passed over. On -two-three the last rule captures an empty string, two
        // and three, and the name is two, the first non-empty capture.
        _dir.Write("content/CustomTitles.txt", string.Join("\n",
            "#app\t(.*)", "app", "app\tx(.*)\t\t\tnever", "app\t(a*)-(.*)-(.*)"));
        using var host = Load();
        Assert.Equal("two", Name(host, "app", "-two-three"));
    }

    [Fact]
    public void EditedRulesApplyWithoutRestart()
    {
        using var host = Load();
        // The default rules give no name for this title.
        Assert.Null(Name(host, "notepad", "notes.txt - Notepad"));
        File.AppendAllText(_dir["content/CustomTitles.txt"], "\nnotepad\t(.*) - Notepad\n");
        // Polls for up to five seconds (50 tries, 100 ms apart) while the plugin picks up the
        // edited file.
        for (var i = 0; i < 50 && Name(host, "notepad", "notes.txt - Notepad") == null; i++)
            Thread.Sleep(100);
        Assert.Equal("notes.txt", Name(host, "notepad", "notes.txt - Notepad"));
    }

    [Fact]
    public void JumpListGivesTheFullPathWhileEnabled()
    {
        // Points the recent-files lookup at the temporary folder. Each line of the list is a time,
        // a tab and a path.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir["config"]);
        _dir.Write("config/Microsoft/Windows/Recent/AutomaticDestinations/a.automaticDestinations-ms",
            "2026-01-01T00:00:00Z\t/old/notes.txt\n2026-02-01T00:00:00Z\t/new/notes.txt\n2026-03-01T00:00:00Z\t/new/other.txt\n");
        _dir.Write("content/CustomTitles.txt", "notepad\t(.*) - Notepad\n");
        using var host = Load(new KeyValuePair<string, object>(PluginConstants.JumpListPluginEnabledSettingKey, true));
        // Of the two notes.txt entries the later one, under /new, wins. other.txt is newer still
        // but has another file name.
        Assert.Equal("/new/notes.txt", Name(host, "notepad", "notes.txt - Notepad", 1));
        // With the setting off, the name falls back to what the title rule captured.
        host.Settings.Set(PluginConstants.JumpListPluginEnabledSettingKey, false);
        Assert.Equal("notes.txt", Name(host, "notepad", "notes.txt - Notepad", 2));
    }
}
