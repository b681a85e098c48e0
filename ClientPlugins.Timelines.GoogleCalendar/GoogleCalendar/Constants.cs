/*
 * Holds the client id, client secret and application name as constants shared by the calendar
 * plug-in.
 */
namespace ManicTime.GoogleCalendar.Shared
{
    public static class Constants
    {
        public const string ClientId = "YOUR_CLIENT_ID";
        public const string ClientSecret = "YOUR_CLIENT_SECRET";
        public const string ApplicationName = "GoogleCalendarPlugin";
    }
}
