/*
 * Reads a user's Google Calendar data with read-only access on behalf of a timeline. Each public
 * call authorizes through GetCredentialsAsync, using the timeline key as the user id. It then
 * builds a fresh CalendarService and disposes it once that request completes. Tokens are kept in a
 * FileDataStore under keyPath, so later authorizations can reuse them. Fetching events first loads
 * the color palette once per instance and passes it to the event query, while listing calendars
 * maps each entry to an unchecked list item with a WPF brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using ManicTime.GoogleCalendar.Shared;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using CalendarEventGroup = ManicTime.GoogleCalendar.CalendarEventGroup;
using System.Drawing;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// The true argument makes keyPath a full folder path rather than a name under the
        /// application data folder.
        /// </summary>
        private readonly FileDataStore _fileDataStore;
        private readonly string _clientSecrets;
        private readonly string _clientId;
        /// <summary>
        /// Filled on the first GetCalendarEvents call and reused afterwards; setting it to null
        /// makes the next event fetch load the palette again.
        /// </summary>
        private IDictionary<string, ColorDefinition> _calendarColors;
        public IDictionary<string, ColorDefinition> CalendarColors { get => _calendarColors; set => _calendarColors = value; }

        public GoogleCalendarService(string keyPath)
        {
            _clientSecrets = Constants.ClientSecret;
            _clientId = Constants.ClientId;
            _fileDataStore = new FileDataStore(keyPath, true);
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets()
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecrets
                };

                // timelineKey serves as the user key, so each timeline keeps its own stored token
                // and consent in the data store.
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    secrets,
                    new[] { CalendarService.Scope.CalendarReadonly },
                    timelineKey,
                    cancellationToken,
                    _fileDataStore)
                    .ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from authorization is rethrown as a plain Exception
                // carrying only this message.
                throw new Exception("Counldn't connect to Google Calendar. Try after some time, maybe Finkit version is outdated.");
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            if (_calendarColors == null)
            {
                // Uses its own service and authorization, so a first event fetch authorizes twice.
                await GetColorsCollection(timelineKey);
            }

            // The using declaration disposes the service when the method returns, after the
            // awaited events are read.
            using var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            return await service.GetCalendarEventsAsync(from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            var calendarList = await service.GetCalendarListAsync();
            return calendarList.Items.Select(ToGoogleListItem).ToArray();
        }

        private async Task GetColorsCollection(string timelineKey)
        {
            using var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            _calendarColors = await service.GetColorsAsync();
        }

        private async Task<CalendarService> GetCalendarService(string timelineKey)
        {
            // With CancellationToken.None, authorization started from these internal calls cannot
            // be cancelled.
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            return new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = Constants.ApplicationName,
            });
        }

        /// <summary>
        /// The entry's background color becomes an ARGB integer, then a WPF color, then a
        /// SolidColorBrush for the list.
        /// </summary>
        private GoogleCalendarListItem ToGoogleListItem(CalendarListEntry entry)
        {
            return new GoogleCalendarListItem()
            {
                IsChecked = false,
                Summary = entry.Summary,
                Id = entry.Id,
                Description = entry.Description,
                BackgroundColor = new SolidColorBrush(ToMediaColor(entry.BackgroundColor.ToArgb()))
            };
        }

        /// <summary>
        /// Splits a packed ARGB integer into channels, for example 0xFF3366CC gives A=255, R=0x33,
        /// G=0x66, B=0xCC.
        /// </summary>
        private System.Windows.Media.Color ToMediaColor(int color)
        {
            var drawingColor = System.Drawing.Color.FromArgb(color);
            return System.Windows.Media.Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
        }
    }
}
