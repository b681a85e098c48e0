/*
 * Loads Outlook calendar events for the day view on a worker thread and returns results through a
 * callback. Each timeline gets its own onLoadComplete call, holding either its events or a null
 * result with the exception. The importer gets the requested local time range as given and the
 * current day-start shift. The timestamp values in the dictionary are not used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, DayViewLoadResult>, Exception>
                onLoadComplete)
        {
            // BeginLoad returns at once. The callback therefore runs on the worker thread, not the
            // caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // Timelines are handled one at a time, so a failure in one still lets the rest
                    // load.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                            // Each result holds the events, an empty folder list and null for the
                            // last argument. The day-start shift is read again for every timeline.
                            // If onLoadComplete itself throws here, the catch below calls it a
                            // second time for the same timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                                a => new DayViewLoadResult(
                                    OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                                        outlookCalendarTimeline.UseCategories,
                                        () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(
                                            outlookCalendarTimeline),
                                        () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(
                                            outlookCalendarTimeline),
                                        fromLocalTime,
                                        toLocalTime,
                                        (TimeSpan)_globalAppSettings.GetSnapshot(null, false).GetDayStartShift()),
                                    Array.Empty<Finkit.ManicTime.Plugins.Folders.Folder>(),
                                    null)), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);

                            // This failure is reported only for this timeline, with a null result,
                            // and the loop moves on.
                            onLoadComplete(new[] { timeline }.ToDictionary(
                                a => a,
                                a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);

                    // This runs only if an exception escapes the per-timeline handling, for
                    // example from the callback in the inner catch. Every timeline is then
                    // reported as null, including ones already delivered.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(
                        a => a,
                        a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
