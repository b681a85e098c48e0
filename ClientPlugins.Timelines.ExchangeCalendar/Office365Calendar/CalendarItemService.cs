using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end in local time, clipped to the range; null when the item lies outside it.
        /// Item times are read in the zone they name, or in <paramref name="timeZone"/> when they name none
        /// this system knows.
        /// </summary>
        public static CalendarItemTimes GetTimes(Office365CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = ToLocalTime(item.Start, timeZone);
            var end = ToLocalTime(item.End, timeZone);
            if (end <= from || start >= to)
                return null;

            return new CalendarItemTimes
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }

        private static DateTime ToLocalTime(Office365DateTimeTimeZone time, TimeZoneInfo timeZone)
        {
            if (time.TimeZone != null && TimeZoneInfo.TryFindSystemTimeZoneById(time.TimeZone, out var named))
                timeZone = named;
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), timeZone).ToLocalTime();
        }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>
        /// ARGB of the colour a calendar without its own colour is shown in.
        /// </summary>
        public static int Get()
        {
            return unchecked((int)0xFF6496FA);
        }
    }
}
