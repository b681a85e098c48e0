/*
 * Tests the Outlook calendar plugin with no mail client present, so loading goes only as far as
 * the plugin's handling of that absence. Registration, the day view's error reports for each
 * timeline, the folder listing's message and the mapping of categories to groups each get one
 * test. The group helper runs fully, since it needs no mail client.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.Host;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace Tests;

/// <summary>There is no mail client here: its paths run up to the code's own handling of that.</summary>
public class OutlookCalendarTests : IDisposable
{
    private readonly PluginHost _host = new(typeof(OutlookCalendarPlugin).Assembly, Path.GetTempPath(), Path.GetTempPath(), Path.GetTempPath());

    public void Dispose() => _host.Dispose();

    [Fact]
    public void LoadingRegistersTheTimelineType()
    {
        var type = _host.Registry.TimelineTypes[OutlookCalendarPlugin.TimelineTypeName];
        var timeline = Assert.IsType<OutlookCalendarTimeline>(_host.CreateTimeline(OutlookCalendarPlugin.TimelineTypeName));
        // Translation gives back the key for every text here, so the default name shows as its
        // key.
        Assert.Equal("ManicTime.Plugin.OutlookCalendar.Name", timeline.DefaultDisplayName);
        // The type lists its own name as its only data source, needs no login and gives no start
        // time. Categories are on by default.
        Assert.Equal(new[] { OutlookCalendarPlugin.TimelineTypeName }, type.DataSources);
        Assert.False(type.IsLoginRequired());
        Assert.Null(type.GetStartTime(timeline));
        Assert.True(timeline.UseCategories);
    }

    [Fact]
    public void DayReportsEveryTimelineWithTheMailClientsError()
    {
        var timelines = new[] { _host.CreateTimeline(OutlookCalendarPlugin.TimelineTypeName), _host.CreateTimeline(OutlookCalendarPlugin.TimelineTypeName) };
        var reports = new List<(Timeline, DayViewLoadResult, Exception)>();
        var done = new CountdownEvent(2);
        // The loader calls back once per timeline. Each report carries a null result and an
        // ArgumentNullException, which is how the missing mail client shows up here.
        _host.DayViewLoader.BeginLoad(timelines.ToDictionary(t => t, t => (object)null!), DateTime.Today, DateTime.Today.AddDays(1), (results, error) =>
        {
            lock (reports)
                reports.AddRange(results.Select(r => (r.Key, r.Value, error)));
            done.Signal();
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(timelines.ToHashSet(), reports.Select(r => r.Item1).ToHashSet());
        Assert.All(reports, r => Assert.True(r.Item2 == null && r.Item3 is ArgumentNullException));
    }

    [Fact]
    public void FolderListSaysTheMailClientIsNotInstalled()
    {
        // The folder listing instead throws with a readable message.
        Assert.Equal("Outlook is not installed.", Assert.Throws<InvalidOperationException>(OutlookCalendarImporter.GetAllCalendarFolders).Message);
    }

    [Fact]
    public void GroupsMapColoursAndPickTheFirstKnownCategory()
    {
        // Blue maps to RGB 0, 73, 146, and a value outside the category colours throws
        // ArgumentOutOfRangeException.
        Assert.Equal(ColorHelper.RgbValuesToColor(0, 73, 146), OutlookGroups.MapOutlookColorToColor((int)OutlookCategoryColor.olCategoryColorBlue));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-5));

        var groups = new OutlookGroups { new Group { DisplayName = "Team" }, new Group { DisplayName = "Travel" } };
        // Asking for a group before any default is set throws.
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Team"));
        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(calendar);
        // Categories form a comma-separated list, each trimmed, and the first one naming a known
        // group wins: Travel here, though Team is known too. Empty or unknown categories give the
        // default.
        Assert.Equal("Travel", groups.GetGroup(" Travel , Team").DisplayName);
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.Same(calendar, groups.GetGroup("Unknown"));

        var other = new Group { DisplayName = "Other" };
        // A new default replaces the old one in the collection, and null categories give it as
        // well.
        groups.SetDefaultGroup(other);
        Assert.DoesNotContain(calendar, groups);
        Assert.Same(other, groups.GetGroup(null!));
    }
}
