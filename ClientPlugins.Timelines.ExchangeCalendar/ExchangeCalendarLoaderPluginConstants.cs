using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Configuration;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The source type and the timeline type share one identifier string.
    /// </summary>
    public class ExchangeCalendarLoaderPluginConstants
    {
        // Source type
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";

        // Activity timeline type
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";

        // How often the host refreshes a timeline unless its wizard sets another interval
        public static readonly TimeSpan DefaultUpdateInterval = TimeSpan.FromMinutes(5);
    }
}
