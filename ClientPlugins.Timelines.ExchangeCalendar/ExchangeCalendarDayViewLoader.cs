/*
 * Loads Office 365 calendar activities for the day view in the background and hands them back
 * through a callback. BeginLoad returns at once and queues a work item. That work item checks that
 * timelines were passed and that the stored credentials give a valid connection. It then turns the
 * local window into a UTC range adjusted by the current day start shift and fetches activities
 * with one call. Only the keys of the input dictionary are read; each exit path calls
 * onLoadComplete exactly once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Helpers;
using Finkit.ManicTime.Client.Plugins.Helpers;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Helpers;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    public const string RemoteConnectionPropertyKey = "RemoteConnectionPropertyKey";

    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _iIpe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalenderService,
        IPE iIpe,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalendarService = office365CalenderService;
        _iIpe = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(
                Dictionary<Timeline, object> timelinesWithTimestamps,
                DateTime fromLocalTime,
                DateTime toLocalTime,
                Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // Everything below runs on a queued worker, so onLoadComplete is invoked from that thread
        // rather than the caller's.
        ThreadHelper.QueueUserWorkItem(
                () =>
                {
                    var timelines = timelinesWithTimestamps.Keys.ToArray();
                    // With no timelines there is nothing to key results by, so the callback gets
                    // an empty dictionary plus an ArgumentException instead of a silent empty
                    // success.
                    if (!timelines.Any())
                    {
                        onLoadComplete(
                                new Dictionary<Timeline, DayViewLoadResult>(),
                                new ArgumentException("BeginLoad requires at least one supported timeline."));
                        return;
                    }

                    // Placeholder map with a null result for every requested timeline, reused by
                    // the not-logged-in and failed-fetch paths.
                    IDictionary<Timeline, DayViewLoadResult> viewResultByTimeline = timelines.ToDictionary(a => a, a => (DayViewLoadResult)null);

                    //Nothing to do if you are not logged in
                    if (_credentials == null || !_credentials.IsValidConnection(_iIpe, _globalAppSettings))
                    {
                        // Not being logged in is not an error: each timeline maps to null and the
                        // exception argument is null.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>(viewResultByTimeline), null);
                        return;
                    }

                    var currentShift = DayStartShift.Current;
                    // The start moves back one day when the shift's Date is positive, then forward
                    // by Offset minutes. For example, Date 1 and Offset 240 put the start 20 hours
                    // before fromLocalTime.
                    var fromDate = new ManicTimeDate(fromLocalTime).AddDays(currentShift.Date > 0 ? -1 : 0).AddMinutes(currentShift.Offset).ToUtc();
                    // The end only gets the minute offset, with no extra day, so the window always
                    // ends at toLocalTime shifted by Offset minutes.
                    var toDate = new ManicTimeDate(toLocalTime).AddMinutes(currentShift.Offset).ToUtc();

                    Activity[] bulkActivities;
                    try
                    {
                        // Any exception from the service is caught here, so the worker never
                        // throws past the callback.
                        bulkActivities = _office365CalendarService.GetActivities(_credentials, fromDate, toDate);
                    }
                    catch (Exception ex)
                    {
                        // A failed fetch is reported for every timeline, with a null result and the exception.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>(viewResultByTimeline), ex);
                        return;
                    }

                    // One fetch serves every timeline: each gets a result with the same activity
                    // list and no folders.
                    onLoadComplete(
                            timelines.ToDictionary(
                                    timeline => timeline,
                                    timeline => new DayViewLoadResult(bulkActivities, new Folder[0], null)),
                            null);
                });
    }
}
