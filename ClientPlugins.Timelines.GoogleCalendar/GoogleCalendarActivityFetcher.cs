namespace ClientPlugins.Timelines.GoogleCalendar;

using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        this._timelineEntityFactory = timelineEntityFactory;
        this._googleCalendarImporter = googleCalendarImporter;
        this._globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        var dayStartShift = this._globalAppSettings.GetSnapshot().GetDayStartShift();
        // Walks days from endDate back to startDate inclusive, so results come out newest day
        // first; if startDate is greater than endDate nothing is yielded.
        for (int i = endDate; i >= startDate; i--)
        {
            // Each day's window is shifted by the configured day start, so a day runs from shift
            // to shift rather than midnight to midnight. The cast throws for any timeline that is
            // not a GoogleCalendarTimeline.
            var events = this._googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => this._timelineEntityFactory.Create<Group>(timeline), () => this._timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, WindowsDayStartShiftHelper.AsStartDateTime(i, (TimeSpan)dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(i, (TimeSpan)dayStartShift));
            // Within one day, events are ordered by end time, latest first, matching the day
            // order.
            foreach (var e in events.OrderByDescending(a => a.EndTime))
                yield return e;
        }
    }
}
