/*
 * Holds the client ID, the localhost redirect URI and the Graph calendar-read scope that both MSAL
 * client builders use.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "YOUR_CLIENT_ID";
    public const string ReplyUri = "http://localhost";

    public static string[] GraphScopes = { "https://graph.microsoft.com/Calendars.Read" };
}
