using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Icons;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Activity fetcher for event timelines backed by the signed-in user's online calendar; yields
/// nothing unless the connection is valid and the timeline kind matches.
/// </summary>
public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _iIpe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(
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

    public IEnumerable<Activity> Enumerate(
                Timeline timeline, int startDate, int endDate, string query = null, DefaultNodeBehavior defaultNodeBehavior = default)
    {
        // Local iterator so the checks below run lazily, on first enumeration, not when Enumerate
        // is called.
        IEnumerable<Activity> GetCalendarActivities()
        {
            if (_credentials == null || !_credentials.IsValidConnection(_iIpe, _globalAppSettings))
                yield break;

            if (timeline.DataKind != DataKind.Access || timeline.TimelineKind != TimelineKind.Event)
                yield break;

            Group Group()
                => _timelineEntityFactory.Create<Group>(timeline);

            Activity CreateCalendarActivity()
                => _timelineEntityFactory.Create<Activity>(timeline);

            var currentShift = DayStartShift.Current;
            // When the day start shift moves the date forward, the window starts one day earlier
            // so events before the shifted start of the first day are still fetched, and ends at the
            // shifted end of endDate; both ends are moved by the shift offset in minutes before
            // converting to UTC.
            var fromDate = new ManicTimeDate(startDate).AddDays(currentShift.Date > 0 ? -1 : 0).AddMinutes(currentShift.Offset).ToUtc();
            var toDate = new ManicTimeDate(endDate).AddDays(currentShift.Date > 0 ? 0 : 1).AddMinutes(currentShift.Offset).ToUtc();

            var bulkActivities = _office365CalendarService.GetActivities(_credentials, fromDate, toDate);

            //The activities are returned ordered by end-time
            foreach (var activity in bulkActivities.OrderBy(a => a.EndTime))
            {
                // Fill in the icon from the shared cache only when a name is given and no icon is
                // set yet.
                if (activity.SubjectIconName != null && activity.SubjectIcon == null)
                    activity.SubjectIcon = GlobalResourceCache.Instance.GetIcon(activity.SubjectIconName);

                // Lists longer than 1000 are cut to their first 1000 entries.
                if (activity.SubActivities.Length > 1000)
                    activity.SubActivities = activity.SubActivities[..1000];

                yield return activity;
            }
        }

        return GetCalendarActivities();
    }
}
