/*
 * Supplies a timeline's Outlook calendar events as activities, one day at a time, through
 * OutlookCalendarImporter. GetStartTime reports when the timeline's calendars begin. Enumerate
 * walks the days from endDate back to startDate. For each day it asks the importer for events
 * within that day's shifted bounds, and new groups and activities come from the entity factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// When the timeline's data starts: the earliest event of its calendars.
        /// </summary>
        public DateTime? GetStartTime(Finkit.ManicTime.Plugins.Timelines.Timeline timeline)
        {
            return OutlookCalendarImporter.GetStartTime(((OutlookCalendarTimeline)timeline).OutlookCalendars);
        }

        public IEnumerable<Activity> Enumerate(
            Finkit.ManicTime.Plugins.Timelines.Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The day-start shift is read once, when enumeration begins, and every day in the
            // range uses it. Because this is an iterator, nothing runs until the caller starts
            // enumerating.
            DayStartShift dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

            // Dates run newest first. If startDate is greater than endDate, the loop never runs
            // and the sequence is empty.
            for (int date = endDate; date >= startDate; date--)
            {
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                // Each day's window comes from the shift. With a 4-hour shift, a date covers 04:00
                // on that day up to the next day's 04:00. The cast throws if the timeline is not
                // an OutlookCalendarTimeline.
                var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline),
                    () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan)dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, (TimeSpan)dayStartShift),
                    (TimeSpan)dayStartShift);

                // Within a day, the latest-ending events come first, so the whole sequence stays
                // newest first.
                foreach (var activity in events.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
