/*
 * Tests the Google calendar plugin through a PluginHost that reads a recorded calendar store,
 * named by GOOGLE_CALENDAR_STORE_FILE, instead of the live service. Sign-in comes from an OAuth
 * token file written into the content folder before the host starts, under the key tk that every
 * test timeline carries. The tests cover service registration, the day view with one callback per
 * timeline, the fetcher's ordering and the importer's clipping.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Host;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>Against the calendar store Data/google-store.json, signed in by a stored token of timeline key "tk".</summary>
public class GoogleCalendarTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly PluginHost _host;

    public GoogleCalendarTests()
    {
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_STORE_FILE", Path.Combine(AppContext.BaseDirectory, "Data", "google-store.json"));
        // The file name is the one the Google client library's file data store uses for a
        // TokenResponse under key tk, so the plugin finds this token already stored.
        _dir.Write("content/Google.Apis.Auth.OAuth2.Responses.TokenResponse-tk",
            "{\"access_token\":\"ya29.token-1\",\"token_type\":\"Bearer\",\"expires_in\":3599,\"refresh_token\":\"r\",\"IssuedUtc\":\"2026-12-16T00:00:00Z\"}");
        // Assemblies and data share the temporary directory's root, while the token sits in
        // content.
        _host = new PluginHost(typeof(GoogleCalendarPlugin).Assembly, _dir.Path, _dir["content"], _dir.Path);
    }

    public void Dispose()
    {
        _host.Dispose();
        _dir.Dispose();
    }

    private static DateTime Local(int day, int hour, int minute = 0) => new DateTime(2026, 12, day, hour, minute, 0, DateTimeKind.Utc).ToLocalTime();

    private GoogleCalendarTimeline Timeline(params string[] calendars)
    {
        var timeline = (GoogleCalendarTimeline)_host.CreateTimeline(GoogleCalendarPlugin.TimelineTypeName);
        timeline.TimelineKey = "tk";
        timeline.CalendarsToShow = calendars;
        return timeline;
    }

    [Fact]
    public void LoadingResolvesServicesAndExposesTheTypes()
    {
        // Exactly one plugin loads, every service it configures resolves, and the wizard's view
        // model is among them.
        var plugin = (GoogleCalendarPlugin)Assert.Single(_host.Plugins);
        Assert.Equal(GoogleCalendarPlugin.TimelineTypeName, plugin.TimelineType.Name);
        Assert.IsType<SingleGroupActivity>(plugin.GroupActivityType.Create());
        Assert.All(_host.ConfiguredServices, s => Assert.NotNull(_host.Services.GetRequiredService(s)));
        Assert.Contains(typeof(AddGoogleCalendarTimelineViewModel), _host.ConfiguredServices);
    }

    [Fact]
    public void DayGivesAGroupPerCalendarAndReportsAFailedTimelineAlone()
    {
        var good = Timeline("work", "home");
        var bad = Timeline("gone");
        var reports = new List<(Timeline, DayViewLoadResult, Exception)>();
        var done = new CountdownEvent(2);
        var day = new DateTime(2026, 12, 16);
        // The loader calls back once per timeline, possibly from other threads, hence the lock and
        // a count of two. The test waits at most 30 seconds.
        _host.DayViewLoader.BeginLoad(new() { [bad] = null!, [good] = null! }, day, day.AddDays(1), (results, error) =>
        {
            lock (reports)
                reports.AddRange(results.Select(r => (r.Key, r.Value, error)));
            done.Signal();
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));

        // The timeline asking for a calendar that is not in the store is reported alone, with a
        // null result and an error, while the other still loads.
        Assert.Contains(reports, r => r.Item1 == bad && r.Item2 == null && r.Item3 != null);
        var activities = reports.Single(r => r.Item1 == good).Item2.Activities;
        var standup = activities.Single(a => a.DisplayName == "Standup");
        // Calendar colours come as plain ints and timed events in local time. The all-day Holiday
        // runs from Day's midnight to the next one and is inactive.
        Assert.Equal(("Work", 0xAC725E, Local(16, 9), Local(16, 10)), (standup.Group.DisplayName, standup.Group.Color, standup.StartTime, standup.EndTime));
        var holiday = activities.Single(a => a.DisplayName == "Holiday");
        Assert.Equal(("Home", 0xD06B64, day, day.AddDays(1), false), (holiday.Group.DisplayName, holiday.Group.Color, holiday.StartTime, holiday.EndTime, holiday.IsActive));
    }

    [Fact]
    public void FetchGivesNewestDayFirstAndLatestEndFirstWithinADay()
    {
        // Covers three days, starting the day before Day. The last argument is left null.
        var from = (new DateTime(2026, 12, 15) - DateTime.MinValue).Days;
        var fetched = _host.ActivityFetcher.Enumerate(Timeline("work"), from, from + 2, null).ToArray();
        // The newest day comes first, and within a day the latest end leads. On Day, the
        // Conference clipped to midnight comes before Daily, which ends at 15:30, and Standup,
        // which ends at 10:00. Conference appears once on each day, and fetched[0] is the last
        // day's Daily at 15:00 UTC.
        Assert.Equal(new[] { "Daily", "Conference", "Conference", "Daily", "Standup", "Conference", "Daily" }, fetched.Select(a => a.DisplayName));
        Assert.Equal(Local(17, 15), fetched[0].StartTime);
    }

    [Fact]
    public void ImporterClipsToTheRangeAndKeepsWhatOverlapsIt()
    {
        var importer = _host.Services.GetRequiredService<GoogleCalendarImporter>();
        var day = new DateTime(2026, 12, 16);
        // Called directly with the key, the calendar ids and one day. Conference overlaps the day
        // and is cut to exactly that day.
        var activities = importer.GetEvents("tk", () => new(), () => new Activity(), new[] { "work" }, day, day.AddDays(1));
        Assert.Equal(new[] { ("Standup", Local(16, 9), Local(16, 10)), ("Daily", Local(16, 15), Local(16, 15, 30)), ("Conference", day, day.AddDays(1)) },
            activities.Select(a => (a.DisplayName, a.StartTime, a.EndTime)));
    }
}
