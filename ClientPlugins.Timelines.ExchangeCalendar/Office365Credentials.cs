using System;
using System.Linq;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Can keep information about Office365 credentials to be able to login to API
    /// </summary>
    public class Office365Credentials
    {
        /// <summary>
        /// Get Expiration Date/Time for Credentials
        /// </summary>
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        /// <summary>
        /// Get Access Token for Office365 API
        /// </summary>
        internal string AccessToken { get; private set; }

        /// <summary>
        /// Gdt E-mail Address associated with Office365
        /// </summary>
        internal string Email { get; private set; }


        /// <summary>
        /// Get Serialized Token Cache
        /// </summary>
        internal byte[] SerializedTokenCache { get; private set; }

        /// <summary>
        /// Gets Serialized Token Cache Format
        /// </summary>
        internal string SerializedTokenCacheFormat { get; private set; }

        #region Constructors
        /// <summary>
        /// Create Office365Credentials from Specified Values
        /// </summary>
        /// <param name="validUntilUtc">Date/Time Until Which Token is Valid</param>
        /// <param name="accessToken">Access Token</param>
        /// <param name="email">Email Address</param>
        /// <param name="serializedTokenCache">Token Cache</param>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            // The cache format is not set by this constructor and stays null until one of the
            // setters runs.
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        /// <summary>
        /// Create Empty Office365Credentials
        /// </summary>
        public Office365Credentials()
        {
        }
        #endregion

        /// <summary>
        /// Set Current Credentials from Office365 Authentication Result
        /// </summary>
        /// <param name="authResult">Authentication Result</param>
        /// <param name="serializedTokenCache">New Token Cache</param>
        /// <param name="serializedTokenCacheFormat">Token Cache Format</param>
        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Expiry is normalised to UTC so later comparisons against the current UTC time agree
            // regardless of the offset the result carries.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            SerializedTokenCache = serializedTokenCache;
            Email = authResult.Account.Username;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>
        /// Set Current Credentials from Timeline Options
        /// </summary>
        /// <param name="timeline">Timeline to get Credentials from</param>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // Parsing follows the current culture and reads a string without an offset as
                // local time, so the stored value is not forced to UTC here.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparsable date falls back to the earliest possible value, so the token
                // always counts as expired and a fresh sign-in or refresh follows.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            // Email is not read from the timeline, so it keeps whatever value it already had.
            AccessToken = timeline.AccessToken;
            // Each element of the saved cache is narrowed to one byte with an unchecked cast, so
            // only values 0 to 255 survive unchanged; a larger value keeps just its low eight
            // bits.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }

        /// <summary>
        /// True while the credentials hold an access token
        /// </summary>
        public bool IsValidConnection(IPE ipe, GlobalAppSettings globalAppSettings)
        {
            return !string.IsNullOrEmpty(AccessToken);
        }
    }
}
