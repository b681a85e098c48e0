/*
 * Turns calendar entries into timeline activities for a requested range. GetEvents picks the
 * source: when the timeline's properties hold both a legacy username and server password, it
 * queries the legacy Exchange service and converts with ToLocalTimeActivities; otherwise, when an
 * access token exists, it loads the selected calendars and the mailbox time zone from
 * Office365CalendarService and converts with ToActivities; with neither, it throws. Both fetches
 * widen the range by one day on each side, and both converters then filter and fit items back to
 * the range. Each group is built once per timeline or per calendar and then shared by all the
 * activities placed in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.Exchange365WS;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins.Importing.Models;
using Finkit.ManicTime.ClientPluginsBase.Timelines.Office365Calendar;
using Finkit.ManicTime.Client.ManicTimeRuleSystem;
using Finkit.ManicTime.Client.ViewModels.Timelines.Office365Calendars;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Tags;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using Finkit.ManicTime.Client.Importing;
using Finkit.ManicTime.Shared.Settings;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System.Diagnostics;
using Activity = Finkit.ManicTime.Plugins.Activities.Activity;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            // Legacy migrated users
            if (timeline.Properties.TryGetValue(TimelineEditorWizardStateLegacyProperties.Username, out var username_obj) &&
                timeline.Properties.TryGetValue(TimelineEditorWizardStateLegacyProperties.ServerPassword, out var password_obj))
            {
                // The legacy path needs both properties, and the password is decrypted just before
                // the call. The query spans from minus one day to to plus one day, so a range of
                // day D 00:00 to day D+1 00:00 asks for day D-1 through day D+2.
                var items = ExchangeCalendarService.GetCalendarItems((string)username_obj, decryptPassword((string)password_obj), from.AddDays(-1), to.AddDays(1));
                return items.ToArray().ToLocalTimeActivities(getNewActivity, getNewGroup, from, to, dayStartShift);
            }


            if (timeline.AccessToken != null)
            {
                // Result blocks the calling thread until the async calendar items and the time
                // zone setting have both arrived.
                var calendars = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;
                var timezoneInfo = office365CalenderService.GetTimezoneSetting(timeline).Result;

                // The last argument is true when SelectedCalendars is null or empty, which puts
                // every item into the single fixed "Calendar" group instead of one group per
                // calendar.
                return calendars.ToActivities(getNewActivity, getNewGroup, from, to, dayStartShift, timezoneInfo,
                    timeline.SelectedCalendars.IsNullOrEmpty());
            }

            throw new Exception("Unable to load events from Office 365 Calendar, both legacy and new credentials not present");
        }

        internal static Activity[] ToActivities(this CalendarWithItems[] calendars, Func<Activity> getNewActivity, Func<Group> getNewGroup, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timeZone, bool singleCalendar)
        {
            var activities = new List<Activity>();
            // The mailbox time zone id is resolved against the system time zones; an id the system
            // does not know makes FindSystemTimeZoneById throw.
            var tiemZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
            for (int i = 0; i < calendars.Length; i++)
            {
                var calendar = calendars[i];
                // A group is created once per calendar and shared by all of that calendar's items.
                var group = singleCalendar ? getNewGroup().ToOnlyGroup() : getNewGroup().AssignCalendarGroup(calendar.CalendarData.Name, calendar.CalendarData.Color);
                var items = calendar.Items;

                for (int j = 0; j < items.Length; j++)
                {
                    var item = items[j];

                    // An all-day item is kept only when its start equals the range start shifted
                    // by dayStartShift, so a multi-day all-day item matches only the range that
                    // begins on its first day.
                    if (item.IsAllDay)
                        if (from.GetShiftedTime(dayStartShift) != item.Start.DateTime) continue;

                    var localTimes =
                        CalendarItemService.GetTimes(item, tiemZoneInfo, from.GetShiftedTime(dayStartShift),
                            to.GetShiftedTime(dayStartShift));
                    
                    // For timed items a null result from GetTimes means no usable overlap with the
                    // shifted range, so the item is skipped. All-day items pass regardless,
                    // because they take from and to directly below.
                    if (!item.IsAllDay && localTimes == null) continue;

                    var activity = getNewActivity();
                    activity.SourceId = item.Id;
                    // For subject "Standup", location "Room 2" and categories Red and Blue, the
                    // name becomes "Standup (Room 2) [Red, Blue]"; an empty location or an empty
                    // category list adds nothing.
                    activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : " (" + item.Location.DisplayName + ")") +
                                           (item.Categories != null && item.Categories.Count > 0 ? " [" + string.Join(", ", item.Categories) + "]" : "");
                    if (item.IsAllDay)
                    {
                        // An all-day item spans the whole requested range and is marked inactive.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        activity.StartTime = localTimes.StartTime;
                        activity.EndTime = localTimes.EndTime;
                    }

                    activity.Group = group;
                    var displayedTitle = item.Subject;

                    // The descriptions get the full display name and, separately, the bare subject
                    // as the title.
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(displayedTitle);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(displayedTitle);

                    activities.Add(activity);
                }
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Gives a group a fixed name, source id and color, RGB(100, 150, 250). Every activity
        /// placed in it then shares one group identity.
        /// </summary>
        private static Group ToOnlyGroup(this Group group)
        {
            group.DisplayName = "Calendar";
            group.Color = ColorHelper.RgbValuesToColor(100, 150, 250);
            group.SourceId = "Calendar";
            group.DisplayKey = group.DisplayName;
            return group;
        }

        /// <summary>
        /// The calendar name serves as both display name and SourceId, so two calendars with the
        /// same name end up with the same SourceId. A null color string falls back to the same blue
        /// used by the fixed groups.
        /// </summary>
        private static Group AssignCalendarGroup(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;

            group.Color = color != null ? color.ToRgb() : ColorHelper.RgbValuesToColor(100, 150, 250);

            group.SourceId = name;
            return group;
        }

        /// <summary>
        /// The legacy converter puts every item into one group named "Exchange 365 Calendar",
        /// whatever calendar the item came from.
        /// </summary>
        private static Activity[] ToLocalTimeActivities(this CalendarItemType[] items, Func<Activity> getNewActivity, Func<Group> getNewGroup, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new List<Activity>();
            var group = getNewGroup();
            group.Color = ColorHelper.RgbValuesToColor(100, 150, 250);
            group.SourceId = "Exchange 365 Calendar";
            group.DisplayName = "Exchange 365 Calendar";
            group.DisplayKey = group.DisplayName;

            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];

                // As in ToActivities, only an all-day item whose clock-local start equals the
                // shifted range start is kept.
                if (item.IsAllDayEvent)
                    if (from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime()) continue;

                // The widened query also returns timed items wholly outside the shown range; they are left out.
                if (!item.IsAllDayEvent && (item.End.ToClockLocalTime() <= from || item.Start.ToClockLocalTime() >= to)) continue;

                var activity = getNewActivity();
                activity.SourceId = item.ItemId.Id;
                activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location) ? "" : " (" + item.Location + ")") +
                                        (item.Categories != null && item.Categories.Length > 0 ? " [" + string.Join(", ", item.Categories) + "]" : "");
                if (item.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed items are clipped to the unshifted range: an item from 09:00 to 11:00
                    // in a range from 10:00 to 18:00 becomes 10:00 to 11:00.
                    activity.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
                    activity.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
                }
                activity.Group = group;

                var displayedTitle = item.Subject;

                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(displayedTitle);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(displayedTitle);

                activities.Add(activity);
            }
            return activities.ToArray();
        }
    }
}
