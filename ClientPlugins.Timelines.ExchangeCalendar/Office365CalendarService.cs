/*
 * Reads calendars, their events and the calendar time-zone setting for an Office 365 account
 * through the data access API. Each public fetch first runs RefreshTokenIfExpired and then reads
 * the access token from the shared globCredentials object, so all calls rely on that one object
 * staying current. When a timeline is passed and a refresh happens, the new credentials are copied
 * onto the timeline and saved through the messaging client. GetActivities builds on the calendar
 * and time-zone fetches to turn events into activities one day at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication globAuthentication;
        private readonly Office365Credentials globCredentials;
        private readonly TimelinesMessageClient globTimelinesMessageClient;
        private readonly DataAccessApi globDataAccessApi;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            this.globCredentials = globCredentials;
            globAuthentication = authentication;
            globDataAccessApi = dataAccessApi;
            globTimelinesMessageClient = timelinesMessageClient;
        }
        
        /// <summary>
        /// Yields one CalendarWithItems per selected calendar. Each calendar's items are fetched
        /// only when the enumeration reaches it. The token check runs once, at the start. Without a
        /// timeline, or when the timeline lists no calendars, only calendars marked default are
        /// used. If none is default, nothing is yielded.
        /// </summary>
        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to,
            ExchangeCalendarTimeline timeline = null)
        {
            await RefreshTokenIfExpired(timeline).ConfigureAwait(false);

            var allCalendars = await globDataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);

            // For backwards compatibility - if existing timeline doesn't have SelectedCalendars attribute
            // set, use the default calendar
            var calendars = timeline != null && !timeline.SelectedCalendars.IsNullOrEmpty()
                ? allCalendars.Where(x => timeline.SelectedCalendars.Contains(x.Id)).ToList()
                : allCalendars.Where(x => x.IsDefault).ToList();

            foreach (var calendar in calendars)
            {
                // The calendar's items are collected into an array before it is yielded, so each
                // result holds a complete list.
                var calendarItems = await globDataAccessApi
                    .GetCalendarItemsForCalendar(globCredentials.AccessToken, calendar.Id, from, to).ToArrayAsync();

                yield return new CalendarWithItems(calendar, calendarItems);
            }
        }

        /// <summary>
        /// The signed-in account's events between the two UTC times as activities, from the calendars
        /// picked without a timeline, in one group. Each day of the window is made as the day view makes it.
        /// </summary>
        public Activity[] GetActivities(Office365Credentials credentials, DateTime fromUtc, DateTime toUtc)
        {
            // Local times are used both for the fetch and for the day boundaries below.
            var from = fromUtc.ToLocalTime();
            var to = toUtc.ToLocalTime();
            var calendars = GetSelectedCalendarsWithItems(from, to).ToArrayAsync().Result;
            var timeZone = GetTimezoneSetting().Result;
            var activities = new List<Activity>();
            // The window is split into one-day slices that start at from's time of day, and the
            // last slice is clipped to to. For example, from Mon 08:00 to Tue 20:00 gives Mon
            // 08:00–Tue 08:00 and Tue 08:00–20:00. If from is not earlier than to, the result is
            // empty.
            for (var day = from; day < to; day = day.AddDays(1))
                activities.AddRange(calendars.ToActivities(() => new SingleGroupActivity(), () => new Group(), day,
                    day.AddDays(1) < to ? day.AddDays(1) : to, (TimeSpan)DayStartShift.Current, timeZone, true));
            return activities.ToArray();
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
        {
            await RefreshTokenIfExpired(timeline).ConfigureAwait(false);

            return await globDataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            // Every item starts unchecked. A calendar with an empty colour gets the default
            // calendar colour.
            return (await GetCalendars().ConfigureAwait(false)).Select(x => new Office365CalendarViewModelItem()
            {
                Id = x.Id,
                Name = x.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(x.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : x.Color.ToArgb())
            }).ToArray();
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await RefreshTokenIfExpired(timeline).ConfigureAwait(false);
            return await globDataAccessApi.GetCalendarTimeZoneSetting(globCredentials.AccessToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes when the token expires less than five minutes from now. For example, a token
        /// valid until 12:04 is refreshed at 12:00. With no serialized token cache, a full sign-in
        /// runs; otherwise the existing session is refreshed silently. The timeline is saved only
        /// when a refresh took place.
        /// </summary>
        private async Task RefreshTokenIfExpired(ExchangeCalendarTimeline timeline = null, CancellationToken cancellationToken = default)
        {
            // Refresh token if it will expire in 5 minutes or sooner
            if (globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
            {
                if (globCredentials.SerializedTokenCache == null)
                    await globAuthentication.AuthenticateAsync(cancellationToken)
                        .ConfigureAwait(false); // authenticate anew (e.g. on add timeline)
                else
                    await globAuthentication.RefreshTokenSilentlyAsync(false, cancellationToken)
                        .ConfigureAwait(false); // refresh existing timeline
                if (timeline != null)
                {
                    SaveCredentialsToTimeline(timeline);
                }
            }
        }
        
        private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = globCredentials.ValidUntilUtc.FormatIso8601();
            // Each element of the serialized token cache is converted to an int before it is
            // stored on the timeline.
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(x => (int) x).ToArray();

            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;

            // The save blocks until it finishes. The returned timestamp is written back so the
            // timeline object matches the saved version.
            var result = globTimelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = result.Timestamp;
        }
    }
}
