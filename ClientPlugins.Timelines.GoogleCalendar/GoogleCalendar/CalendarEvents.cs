using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// The events of one calendar, with the calendar's title and colour.
    /// </summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    /// <summary>
    /// One event, its times in local time; an all-day event runs from midnight of its first day.
    /// </summary>
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    public static class CalendarServiceExtensions
    {
        /// <summary>
        /// One group per calendar id, with the events that overlap the range, recurring events expanded
        /// into their instances and every page read.
        /// </summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(this CalendarService service, DateTime from, DateTime to,
            string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            var groups = new List<CalendarEventGroup>();
            foreach (var calendarId in calendarIds)
            {
                var calendar = await service.CalendarList.Get(calendarId).ExecuteAsync().ConfigureAwait(false);
                var events = new List<CalendarEvent>();
                string pageToken = null;
                do
                {
                    var request = service.Events.List(calendarId);
                    request.TimeMinDateTimeOffset = from;
                    request.TimeMaxDateTimeOffset = to;
                    request.SingleEvents = true;
                    request.PageToken = pageToken;
                    var page = await request.ExecuteAsync().ConfigureAwait(false);
                    events.AddRange(page.Items.Select(ToCalendarEvent));
                    pageToken = page.NextPageToken;
                } while (pageToken != null);

                // The calendar's colour id names its colour; a calendar without one keeps its own background.
                var color = calendar.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out var definition)
                    ? definition.Background
                    : calendar.BackgroundColor;
                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar.Summary,
                    Color = color != null ? color.ToRgb() : ColorHelper.RgbValuesToColor(100, 150, 250),
                    CalendarEvents = events.ToArray()
                });
            }
            return groups.ToArray();
        }

        public static Task<CalendarList> GetCalendarListAsync(this CalendarService service)
        {
            return service.CalendarList.List().ExecuteAsync();
        }

        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(this CalendarService service)
        {
            return (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;
        }

        private static CalendarEvent ToCalendarEvent(Event item)
        {
            var isAllDay = item.Start.Date != null;
            return new CalendarEvent
            {
                Id = item.Id,
                Summary = item.Summary,
                Location = item.Location,
                Description = item.Description,
                IsAllDay = isAllDay,
                StartTime = isAllDay ? ParseDate(item.Start.Date) : item.Start.DateTimeDateTimeOffset.Value.ToLocalTime(),
                EndTime = isAllDay ? ParseDate(item.End.Date) : item.End.DateTimeDateTimeOffset.Value.ToLocalTime()
            };
        }

        private static DateTimeOffset ParseDate(string date)
        {
            return new DateTimeOffset(DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }
}

namespace ManicTime.GoogleCalendar.ViewModels
{
    // Holds the namespace that the wizard view imports; it calls nothing in it.
    internal static class NamespaceMarker
    {
    }
}
