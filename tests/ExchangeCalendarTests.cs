/*
 * Tests the Exchange calendar plugin end to end against a local Graph server: registration, the
 * day view, the activity fetcher, the importer, token refresh, time clipping of items and the data
 * API. The constructor points DataAccessApi at that server through a host setting, so every
 * request in the class goes there. A timeline is signed in by giving it a token and handing it to
 * Office365Credentials. Any test that later changes a timeline's token has to hand it over again.
 * Days are given both as DateTime ranges and as day numbers counted from DateTime.MinValue.
 */
using System.Text;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Host;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>Against GraphServer serving Data/graph.json: "Work" (default) and "Home" calendars, a page a calendar or event.</summary>
public class ExchangeCalendarTests : IDisposable
{
    /// <summary>
    /// This value has no kind. All-day events are compared against it as it stands, while timed
    /// ones are compared through Local in local time.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 16);
    /// <summary>
    /// This is the day index ActivityFetcher.Enumerate takes: whole days since DateTime.MinValue.
    /// </summary>
    private static readonly int DayNumber = (Day - DateTime.MinValue).Days;
    private readonly GraphServer.GraphServer _server = new(Path.Combine(AppContext.BaseDirectory, "Data", "graph.json"));
    private readonly PluginHost _host;

    public ExchangeCalendarTests()
    {
        _host = new PluginHost(typeof(ExchangeCalendarPlugin).Assembly, Path.GetTempPath(), Path.GetTempPath(), Path.GetTempPath());
        // From here on, every Graph request from the plugin goes to the local server.
        _host.Settings.Set(DataAccessApi.BaseAddressSettingKey, _server.BaseAddress);
    }

    public void Dispose()
    {
        _host.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// Turns an hour in UTC on Day, or on another day of the same month, into local time. For
    /// example, Local(10) is 10:00 UTC on Day as this machine shows it.
    /// </summary>
    private static DateTime Local(int hour, int day = 16) => new DateTime(2026, 12, day, hour, 0, 0, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// By default the token is valid far into the future and the cache is empty, so no refresh is
    /// needed. A null selection leaves the plugin on the default calendar. Credentials are handed
    /// over last, after every field is set.
    /// </summary>
    private ExchangeCalendarTimeline SignedIn(string[]? selected = null, string validUntil = "2099-01-01T00:00:00Z", int[]? tokenCache = null)
    {
        var timeline = (ExchangeCalendarTimeline)_host.CreateTimeline(ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
        timeline.AccessToken = "token-1";
        timeline.ValidUntilUtc = validUntil;
        timeline.SerializedTokenCache = tokenCache ?? Array.Empty<int>();
        timeline.SelectedCalendars = selected;
        _host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);
        return timeline;
    }

    /// <summary>
    /// Imports one day, from Day to Day + 1 in local time, with fresh Group and Activity factories.
    /// </summary>
    private Activity[] Import(ExchangeCalendarTimeline timeline) => ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(),
        Day.ToLocalTime(), Day.AddDays(1).ToLocalTime(), _host.Services.GetRequiredService<Office365CalendarService>(), p => p, TimeSpan.Zero);

    /// <summary>
    /// Blocks until the loader's callback runs. That callback is expected once for all the
    /// timelines together, since a second call would make SetResult throw.
    /// </summary>
    private (Dictionary<Timeline, DayViewLoadResult> Results, Exception Error) LoadDay(params Timeline[] timelines)
    {
        var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        _host.DayViewLoader.BeginLoad(timelines.ToDictionary(t => t, t => (object)null!), Day, Day.AddDays(1), (r, e) => done.SetResult((r, e)));
        return done.Task.Result;
    }

    [Fact]
    public void LoadingRegistersEverythingUnderTheSourceType()
    {
        // Every registry table, from entity factories to fetchers, is keyed by the one source type
        // name.
        const string name = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        Assert.Contains(name, _host.Registry.TimelineTypes.Keys);
        Assert.IsType<SingleGroupActivity>(_host.Registry.EntityFactories[name]());
        Assert.Contains(name, _host.Registry.SourceTypes.Keys);
        Assert.Contains(name, _host.Registry.AddTimelineViewModelFactories.Keys);
        Assert.IsType<ExchangeCalendarDayViewLoader>(_host.Registry.DayViewLoaders[name]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(_host.Registry.ActivityFetchers[name]);
        Assert.IsType<ExchangeCalendarTimeline>(_host.CreateTimeline(name));
    }

    [Fact]
    public void DayAndFetchGiveTheDefaultCalendarsEvents()
    {
        var timeline = SignedIn();
        var day = LoadDay(timeline).Results[timeline].Activities;
        // Events come in the server's order, not by start: 10:00–10:30, then 8:00–11:00, then the
        // all-day Off. Off runs from Day to the next midnight with no time-zone shift.
        Assert.Equal(new[] { (Local(10), Local(10) + TimeSpan.FromMinutes(30)), (Local(8), Local(11)), (Day, Day.AddDays(1)) }, day.Select(a => (a.StartTime, a.EndTime)));

        // A location is added to the name in parentheses.
        Assert.Equal(new[] { "Standup (Room 1)", "Review", "Off" }, _host.ActivityFetcher.Enumerate(timeline, DayNumber, DayNumber).Select(a => a.DisplayName));
        // Widening the range to the day before puts that day's Call and Dentist first. Dentist, an
        // all-day event, covers exactly that day.
        var fetched = _host.ActivityFetcher.Enumerate(timeline, DayNumber - 1, DayNumber).ToArray();
        Assert.Equal(new[] { "Call", "Dentist", "Standup (Room 1)", "Review", "Off" }, fetched.Select(a => a.DisplayName));
        Assert.Equal((Day.AddDays(-1), Day), (fetched[1].StartTime, fetched[1].EndTime));
    }

    [Fact]
    public void DayWithoutSignInOrTimelinesGivesNothing()
    {
        var timeline = _host.CreateTimeline(ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
        // Without a token the timeline still gets an entry in the results, with a null value, and
        // the fetcher yields nothing.
        Assert.Null(LoadDay(timeline).Results[timeline]);
        Assert.Empty(_host.ActivityFetcher.Enumerate(timeline, DayNumber, DayNumber));
        // Loading no timelines at all is reported as an ArgumentException with empty results.
        var (results, error) = LoadDay();
        Assert.Empty(results);
        Assert.IsType<ArgumentException>(error);

        var refused = SignedIn();
        // SignedIn already handed over token-1, so the wrong token has to be handed over again to
        // take effect. The server refuses it, and the error comes back as HttpRequestException.
        refused.AccessToken = "wrong";
        _host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(refused);
        (results, error) = LoadDay(refused);
        Assert.Null(results[refused]);
        Assert.IsType<HttpRequestException>(error);
    }

    [Fact]
    public void ImportGroupsByCalendarClipsAndKeepsAllDayOnItsFirstDay()
    {
        // With two calendars selected, each activity's group is its calendar, named and coloured
        // from it. Work's 0xFF8800 is kept as given, while Home's colour is built from RGB 100,
        // 150, 250. Late starts at 22:00 UTC and is cut at the end of the local day, and the
        // all-day Holiday is inactive.
        var activities = Import(SignedIn(new[] { "cal-1", "cal-2" }));
        var late = activities.Single(a => a.DisplayName == "Late");
        Assert.Equal(("Home", ColorHelper.RgbValuesToColor(100, 150, 250), Local(22), Day.AddDays(1).ToLocalTime()),
            (late.Group.DisplayName, late.Group.Color, late.StartTime, late.EndTime));
        Assert.Equal(("Work", 0xFF8800), (activities[0].Group.DisplayName, activities[0].Group.Color));
        Assert.False(activities.Single(a => a.DisplayName == "Holiday").IsActive);

        // With nothing selected, every activity goes into a single group named Calendar.
        Assert.All(Import(SignedIn()), a => Assert.Equal("Calendar", a.Group.DisplayName));
    }

    [Fact]
    public void LegacyImportReadsTheMailboxAndReportsAWrongPassword()
    {
        // With a user name and password but no token, the import reads the mailbox named by
        // EXCHANGE_MAILBOX_FILE instead of the Graph server. Its group is named Exchange 365
        // Calendar.
        Environment.SetEnvironmentVariable("EXCHANGE_MAILBOX_FILE", Path.Combine(AppContext.BaseDirectory, "Data", "mailbox.json"));
        var timeline = (ExchangeCalendarTimeline)_host.CreateTimeline(ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
        timeline.Properties["Username"] = "ann@example.com";
        timeline.Properties["ServerPassword"] = "secret";
        var planning = Assert.Single(Import(timeline));
        Assert.Equal(("Planning (Room 2)", "Exchange 365 Calendar", Local(9)), (planning.DisplayName, planning.Group.DisplayName, planning.StartTime));

        timeline.Properties["ServerPassword"] = "wrong";
        // A refused password surfaces as a plain Exception whose message carries
        // ErrorAccessDenied.
        Assert.Contains("ErrorAccessDenied", Assert.Throws<Exception>(() => Import(timeline)).Message);
    }

    /// <summary>
    /// A past expiry and one that cannot be parsed are both treated as expired.
    /// </summary>
    [Theory]
    [InlineData("2020-01-01T00:00:00Z")]
    [InlineData("not a time")]
    public void ExpiredTokenIsRefreshedFromTheCacheAndSaved(string validUntil)
    {
        var home = "uid.tid";
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Builds a serialized token cache with one account, an access token token-1 valid for an
        // hour for the Graph scope, and a refresh token. Entry keys join home account,
        // environment, client id, realm and scope, in lower case.
        var cache = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["Account"] = new Dictionary<string, object> { [$"{home}-login.microsoftonline.com-tid"] = new { home_account_id = home, environment = "login.microsoftonline.com", realm = "tid", local_account_id = "uid", username = "ann@example.com", authority_type = "MSSTS" } },
            ["AccessToken"] = new Dictionary<string, object> { [$"{home}-login.microsoftonline.com-accesstoken-{AuthenticationConstants.ClientId}-tid-{AuthenticationConstants.GraphScopes[0]}".ToLowerInvariant()] = new { home_account_id = home, environment = "login.microsoftonline.com", client_id = AuthenticationConstants.ClientId, secret = "token-1", credential_type = "AccessToken", realm = "tid", target = AuthenticationConstants.GraphScopes[0], cached_at = $"{now}", expires_on = $"{now + 3600}", extended_expires_on = $"{now + 3600}" } },
            ["RefreshToken"] = new Dictionary<string, object> { [$"{home}-login.microsoftonline.com-refreshtoken-{AuthenticationConstants.ClientId}--".ToLowerInvariant()] = new { home_account_id = home, environment = "login.microsoftonline.com", client_id = AuthenticationConstants.ClientId, secret = "refresh", credential_type = "RefreshToken" } }
        });
        // The timeline keeps the cache as one int per UTF-8 byte.
        var tokenCache = Encoding.UTF8.GetBytes(cache).Select(b => (int)b).ToArray();
        var timeline = SignedIn(new[] { "cal-1" }, validUntil, tokenCache);
        // The stale token is set after SignedIn and handed over again, so the import starts from
        // old and has to take token-1 from the cache.
        timeline.AccessToken = "old";
        _host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);

        Assert.Equal(3, Import(timeline).Length);
        // The refreshed timeline is saved exactly once through the host's message client. It
        // carries the cached token, an expiry more than 30 minutes ahead, the unchanged cache
        // bytes and the format name.
        var saved = (ExchangeCalendarTimeline)Assert.Single(_host.MessageClient.Saved);
        Assert.Equal("token-1", saved.AccessToken);
        Assert.True(DateTimeOffset.Parse(saved.ValidUntilUtc) > DateTimeOffset.UtcNow.AddMinutes(30));
        Assert.Equal(tokenCache, saved.SerializedTokenCache);
        Assert.Equal(nameof(Office365Authentication), saved.SerializedTokenCacheFormat);
    }

    [Fact]
    public void GetTimesClipsToTheRangeAndDropsWhatLiesOutside()
    {
        // Start is in UTC and end in a zone id that does not exist. The results show the unknown
        // zone falls back to the zone passed in, here UTC.
        Office365CalendarItem Item(int fromHour, int toHour) => new()
        {
            Start = new() { DateTime = new DateTime(2026, 12, 16, fromHour, 0, 0), TimeZone = "UTC" },
            End = new() { DateTime = new DateTime(2026, 12, 16, toHour, 0, 0), TimeZone = "No such zone" }
        };
        // The range is 9:00–11:00. An item from 8 to 12 is cut to 9–11, and one from 8 to 10 keeps
        // its end at 10. Items from 11 to 12 and from 7 to 9 only touch the range at one end and
        // give null.
        var times = CalendarItemService.GetTimes(Item(8, 12), TimeZoneInfo.Utc, Local(9), Local(11));
        Assert.Equal((Local(9), Local(11)), (times.StartTime, times.EndTime));
        Assert.Equal(Local(10), CalendarItemService.GetTimes(Item(8, 10), TimeZoneInfo.Utc, Local(9), Local(11)).EndTime);
        Assert.Null(CalendarItemService.GetTimes(Item(11, 12), TimeZoneInfo.Utc, Local(9), Local(11)));
        Assert.Null(CalendarItemService.GetTimes(Item(7, 9), TimeZoneInfo.Utc, Local(9), Local(11)));
    }

    [Fact]
    public async Task DataAccessApiReadsEveryPageAndSendsTheToken()
    {
        var api = _host.Services.GetRequiredService<DataAccessApi>();
        // The server serves one calendar or event per page, so getting both calendars means every
        // page was read.
        Assert.Equal(new[] { "cal-1", "cal-2" }, (await api.GetCalendars("token-1")).Select(c => c.Id));
        // The range Local(0) to Local(0, 17) spans Day in UTC and gives cal-1's e1, e2 and e5.
        var items = await api.GetCalendarItemsForCalendar("token-1", "cal-1", Local(0), Local(0, 17)).ToArrayAsync();
        Assert.Equal(new[] { "e1", "e2", "e5" }, items.Select(i => i.Id));
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetCalendars("wrong"));
    }
}
