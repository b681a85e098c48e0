namespace ClientPlugins.Timelines.GoogleCalendar;

using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        this._timelineEntityFactory = timelineEntityFactory;
        this._googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // Loading runs on a worker thread, so onLoadComplete is called off the caller's thread.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                // onLoadComplete is called once per timeline, each time with a single-entry
                // dictionary, so results arrive as each timeline finishes.
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(this._googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)a).TimelineKey, () => this._timelineEntityFactory.Create<Group>(timeline), () => this._timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)a).CalendarsToShow, fromLocalTime, toLocalTime), new Folder[] { }, null)), null);
                    }
                    catch (Exception e)
                    {
                        // A failure is reported for this timeline only, with a null result and the
                        // exception, and the loop continues with the next timeline.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only if something outside the per-timeline handling throws; every
                // timeline is then reported with a null result, including any already reported.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
            }
        });
    }
}
