// Stand-in of the Calendar API library (not served by any registry) and of the calendar server behind it:
// only the members the plug-ins call. Requests are answered from a JSON calendar store, the file named by the
// environment variable GOOGLE_CALENDAR_STORE_FILE, as the server answers them:
//   { "token": "<the access token it takes>", "pageSize": 250,
//     "colors": { "<colour id>": { "background": "#RRGGBB" } },
//     "calendars": [ { "id": "...", "summary": "...", "description": "...", "colorId": "1", "backgroundColor": "#RRGGBB",
//                      "events": [ { "id": "...", "summary": "...", "location": "...", "description": "...",
//                                    "start": { "dateTime": "2026-12-16T09:00:00+01:00" } or { "date": "2026-12-16" },
//                                    "end": { ... }, "recurrence": [ "RRULE:FREQ=DAILY;COUNT=3" ] } ] } ] }
// A request whose credential holds another access token gets 401, an unknown calendar 404. Event lists keep the
// events that overlap [TimeMin, TimeMax), with recurring events (FREQ DAILY or WEEKLY, with COUNT or UNTIL; any other
// FREQ is refused) expanded into their instances, in pages of pageSize named by NextPageToken. A calendar-list entry
// without a backgroundColor of its own has its colour id's background, as the server sends it.
using System.Globalization;
using System.Net;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : IDisposable
    {
        private readonly BaseClientService.Initializer _initializer;

        public CalendarService(BaseClientService.Initializer initializer)
        {
            _initializer = initializer;
            Events = new EventsResource(this);
            CalendarList = new CalendarListResource(this);
            Colors = new ColorsResource(this);
        }

        /// <summary>Requests read the store per call, so there is no connection to release.</summary>
        public void Dispose()
        {
        }

        public EventsResource Events { get; }
        public CalendarListResource CalendarList { get; }
        public ColorsResource Colors { get; }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        /// <summary>The calendar store, once the request's credential is checked.</summary>
        internal JsonElement Store()
        {
            var file = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_STORE_FILE")
                ?? throw new InvalidOperationException("GOOGLE_CALENDAR_STORE_FILE is not set");
            var store = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            if ((_initializer.HttpClientInitializer as UserCredential)?.Token?.AccessToken != store.GetProperty("token").GetString())
                throw Error(HttpStatusCode.Unauthorized, "Invalid Credentials");
            return store;
        }

        internal JsonElement Calendar(string calendarId) =>
            Store().GetProperty("calendars").EnumerateArray().FirstOrDefault(c => c.GetProperty("id").GetString() == calendarId) is { ValueKind: JsonValueKind.Object } calendar
                ? calendar
                : throw Error(HttpStatusCode.NotFound, $"Calendar {calendarId} not found");

        private static GoogleApiException Error(HttpStatusCode status, string message) =>
            new("calendar", message) { HttpStatusCode = status };
    }

    public class EventsResource(CalendarService service)
    {
        public ListRequest List(string calendarId) => new(service, calendarId);

        public class ListRequest(CalendarService service, string calendarId)
        {
            public DateTimeOffset? TimeMinDateTimeOffset { get; set; }
            public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }
            /// <summary>
            /// Ignored in this stub, which always expands recurring events into instances. The real
            /// API returns the recurring event itself unless SingleEvents is true.
            /// </summary>
            public bool? SingleEvents { get; set; }
            public string PageToken { get; set; }

            public Task<Events> ExecuteAsync()
            {
                // Errors from Store and Calendar are thrown here before any task exists, whereas
                // the real ExecuteAsync reports them through the returned task.
                var calendar = service.Calendar(calendarId);
                var events = calendar.GetProperty("events").EnumerateArray()
                    .SelectMany(Instances)
                    .Where(e => (TimeMaxDateTimeOffset == null || Start(e) < TimeMaxDateTimeOffset) && (TimeMinDateTimeOffset == null || End(e) > TimeMinDateTimeOffset))
                    .ToList();
                var pageSize = service.Store().TryGetProperty("pageSize", out var size) ? size.GetInt32() : 250;
                // Page tokens in this stub are plain offsets into the filtered list; the real
                // service issues opaque tokens.
                var skip = PageToken == null ? 0 : int.Parse(PageToken, CultureInfo.InvariantCulture);
                return Task.FromResult(new Events
                {
                    Items = events.Skip(skip).Take(pageSize).ToList(),
                    NextPageToken = skip + pageSize < events.Count ? (skip + pageSize).ToString(CultureInfo.InvariantCulture) : null
                });
            }

            private static IEnumerable<Event> Instances(JsonElement e)
            {
                if (!e.TryGetProperty("recurrence", out var recurrence))
                    return new[] { ToEvent(e, null) };
                // Only FREQ, COUNT and UNTIL from the first recurrence line are used. INTERVAL,
                // BYDAY and the other rule parts, which the real service honours, are ignored
                // here.
                var rule = recurrence[0].GetString()!["RRULE:".Length..].Split(';').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
                var step = rule["FREQ"] switch
                {
                    "DAILY" => 1,
                    "WEEKLY" => 7,
                    var frequency => throw new NotSupportedException($"FREQ={frequency} is not expanded here")
                };
                var count = rule.TryGetValue("COUNT", out var c) ? int.Parse(c, CultureInfo.InvariantCulture) : int.MaxValue;
                // Only the date of UNTIL is read, and a day is added, so every instance starting
                // on that date is kept. The real service honours the time as well.
                var until = rule.TryGetValue("UNTIL", out var u) ? DateTimeOffset.ParseExact(u[..8], "yyyyMMdd", CultureInfo.InvariantCulture).AddDays(1) : DateTimeOffset.MaxValue;
                return Enumerable.Range(0, Math.Min(count, 1000)).Select(i => ToEvent(e, i * step)).TakeWhile(i => Start(i) < until);
            }

            private static Event ToEvent(JsonElement e, int? shiftDays) => new()
            {
                Id = e.GetProperty("id").GetString() + (shiftDays == null ? "" : "_" + shiftDays),
                Summary = Text(e, "summary"),
                Location = Text(e, "location"),
                Description = Text(e, "description"),
                Start = ToDateTime(e.GetProperty("start"), shiftDays ?? 0),
                End = ToDateTime(e.GetProperty("end"), shiftDays ?? 0)
            };

            private static EventDateTime ToDateTime(JsonElement time, int shiftDays) => time.TryGetProperty("date", out var date)
                ? new EventDateTime { Date = DateTime.ParseExact(date.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(shiftDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
                : new EventDateTime { DateTimeDateTimeOffset = DateTimeOffset.Parse(time.GetProperty("dateTime").GetString()!, CultureInfo.InvariantCulture).AddDays(shiftDays) };

            private static DateTimeOffset Start(Event e) => e.Start.DateTimeDateTimeOffset ?? DateTimeOffset.Parse(e.Start.Date, CultureInfo.InvariantCulture);

            private static DateTimeOffset End(Event e) => e.End.DateTimeDateTimeOffset ?? DateTimeOffset.Parse(e.End.Date, CultureInfo.InvariantCulture);
        }

        private static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var value) ? value.GetString() : null;
    }

    public class CalendarListResource(CalendarService service)
    {
        public ListRequest List() => new(service);

        public GetRequest Get(string calendarId) => new(service, calendarId);

        public class ListRequest(CalendarService service)
        {
            public Task<CalendarList> ExecuteAsync() => Task.FromResult(new CalendarList
            {
                Items = service.Store().GetProperty("calendars").EnumerateArray().Select(c => ToEntry(service, c)).ToList()
            });
        }

        public class GetRequest(CalendarService service, string calendarId)
        {
            public Task<CalendarListEntry> ExecuteAsync() => Task.FromResult(ToEntry(service, service.Calendar(calendarId)));
        }

        private static CalendarListEntry ToEntry(CalendarService service, JsonElement c) => new()
        {
            Id = c.GetProperty("id").GetString(),
            Summary = c.GetProperty("summary").GetString(),
            Description = c.TryGetProperty("description", out var d) ? d.GetString() : null,
            ColorId = c.TryGetProperty("colorId", out var id) ? id.GetString() : null,
            BackgroundColor = c.TryGetProperty("backgroundColor", out var b) ? b.GetString()
                : id.ValueKind == JsonValueKind.String ? service.Store().GetProperty("colors").GetProperty(id.GetString()!).GetProperty("background").GetString() : null
        };
    }

    public class ColorsResource(CalendarService service)
    {
        public GetRequest Get() => new(service);

        public class GetRequest(CalendarService service)
        {
            public Task<Colors> ExecuteAsync() => Task.FromResult(new Colors
            {
                Calendar = service.Store().GetProperty("colors").EnumerateObject().ToDictionary(p => p.Name, p => new ColorDefinition
                {
                    Background = p.Value.GetProperty("background").GetString()
                })
            });
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class Events
    {
        public IList<Event> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>"yyyy-MM-dd" for an all-day event.</summary>
        public string Date { get; set; }
        public DateTimeOffset? DateTimeDateTimeOffset { get; set; }
    }

    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string ColorId { get; set; }
        public string BackgroundColor { get; set; }
    }

    public class Colors
    {
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
    }
}
