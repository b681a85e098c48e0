/*
 * Turns Google Calendar events into activities for a timeline. GetEvents waits synchronously on
 * the service's async fetch for the given calendars and range. For each calendar group returned,
 * it builds one group from the caller's factory and maps that calendar's events into activities
 * pointing at it. Timed events are kept only if they overlap the range adjusted for the day start
 * shift, and are clipped to the range; all-day events are always kept.
 */
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(
    GoogleCalendarService googleCalendarService,
    GlobalAppSettings globalAppSettings)
{
    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity,
        string[] calendarIds, DateTime from, DateTime to)
    {
        // `.Result` blocks until the fetch completes, and ToArray runs the lazy per-group queries
        // before returning, so every factory call happens within this call.
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(SelectActivities).ToArray();

        IEnumerable<Activity> SelectActivities(CalendarEventGroup calendarEventGroup)
        {
            // One group per calendar, shared by every activity built from that calendar's events.
            var group = createGroup();
            group.DisplayName = calendarEventGroup.Title;
            group.DisplayKey = group.DisplayName;
            group.SourceId = calendarEventGroup.Id;
            // Read once per calendar group from a fresh settings snapshot and applied to both
            // range bounds in the filter below.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            group.Color = calendarEventGroup.Color;
            
            // `&&` binds tighter than `||`, so an all-day event passes without any range test; a
            // timed event passes only if it starts before the shifted end and ends after the
            // shifted start, so one that merely touches a range edge is dropped.
            return calendarEventGroup.CalendarEvents
                .Where(calendarEvent => calendarEvent.IsAllDay
                                  || calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(dayStartShift)
                                  &&
                                  calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift))
                .Select(calendarEvent => SelectActivity(calendarEvent, group));

            Activity SelectActivity(CalendarEvent calendarEvent, Group group)
            {
                var activity = createActivity();
                // Joins the group id and event id with '?', e.g. group 5 and event "abc" give
                // "5?abc".
                activity.SourceId = $"{group.GroupId}?{calendarEvent.Id}";

                // Location is appended in brackets only when non-empty, e.g. "Standup [Room 2]".
                activity.DisplayName = calendarEvent.Summary +
                                       (string.IsNullOrEmpty(calendarEvent.Location)
                                           ? ""
                                           : $" [{calendarEvent.Location}]");
                activity.Group = group;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription();
                var description = calendarEvent.Description;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                if (!calendarEvent.IsAllDay)
                {
                    // Clips the event to the range: with from 09:00 and an event from 08:00 to
                    // 10:00, the activity runs from 09:00 to 10:00.
                    activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                    activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                } else
                {
                    // An all-day event spans the whole requested range, whatever dates the event
                    // itself has, and is inactive so it does not count as tracked time.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }

                return activity;
            }
        }
    }
}
