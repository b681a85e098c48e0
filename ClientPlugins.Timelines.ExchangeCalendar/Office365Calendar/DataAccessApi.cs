using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Reads the signed-in account's calendars, events and mailbox time zone from the online calendar's REST
    /// endpoints with the account's bearer token.
    /// </summary>
    public class DataAccessApi
    {
        /// <summary>
        /// Setting that points the API at another address; without it the service's own address is used.
        /// </summary>
        public const string BaseAddressSettingKey = "Office365Calendar.BaseAddress";

        private const string DefaultBaseAddress = "https://graph.microsoft.com/v1.0/";

        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly GlobalAppSettings _appSettings;

        public DataAccessApi(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public async Task<Office365CalendarData[]> GetCalendars(string token)
        {
            var calendars = new List<Office365CalendarData>();
            await foreach (var calendar in GetPages<Office365CalendarData>(token, "me/calendars"))
                calendars.Add(calendar);
            return calendars.ToArray();
        }

        /// <summary>
        /// The calendar's events that overlap the range, read page by page as the service hands them out.
        /// </summary>
        public IAsyncEnumerable<Office365CalendarItem> GetCalendarItemsForCalendar(string token, string calendarId, DateTime from, DateTime to)
        {
            return GetPages<Office365CalendarItem>(token,
                $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={FormatUtc(from)}&endDateTime={FormatUtc(to)}");
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string token)
        {
            return Send<Office365TimeZone>(token, "me/mailboxSettings/timeZone");
        }

        private async IAsyncEnumerable<T> GetPages<T>(string token, string address)
        {
            // Each page names the next one until the last page.
            for (var next = address; next != null;)
            {
                var page = await Send<Page<T>>(token, next).ConfigureAwait(false);
                foreach (var item in page.Value ?? Array.Empty<T>())
                    yield return item;
                next = page.NextLink;
            }
        }

        private async Task<T> Send<T>(string token, string address)
        {
            var baseAddress = new Uri(_appSettings.GetSnapshot().Get<string>(BaseAddressSettingKey) ?? DefaultBaseAddress);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseAddress, address));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        private static string FormatUtc(DateTime time)
        {
            return Uri.EscapeDataString(time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        }

        private class Page<T>
        {
            [JsonPropertyName("value")]
            public T[] Value { get; set; }

            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
