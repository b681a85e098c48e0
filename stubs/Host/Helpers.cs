// Stand-in of the host program's helpers that the calendar plug-ins call: dates and day start shifts,
// colours, collections, descriptions, threads and COM access.
using System.Globalization;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>
    /// When the host's day starts: Offset minutes after midnight, on the date Date days before the day's own
    /// date (1 for a day that starts on the evening before).
    /// </summary>
    public readonly record struct DayStartShift(int Date, int Offset)
    {
        public const string SettingKey = "DayStartShift";

        public static DayStartShift Current { get; set; }

        public static explicit operator TimeSpan(DayStartShift shift) =>
            TimeSpan.FromMinutes(shift.Offset) - TimeSpan.FromDays(shift.Date);
    }

    /// <summary>A date as the host numbers days (days since DateTime.MinValue) or a local time, moved and turned into UTC.</summary>
    public readonly struct ManicTimeDate
    {
        private readonly DateTime _localTime;

        public ManicTimeDate(int date) : this(DateTime.MinValue.AddDays(date))
        {
        }

        public ManicTimeDate(DateTime localTime)
        {
            _localTime = DateTime.SpecifyKind(localTime, DateTimeKind.Local);
        }

        public ManicTimeDate AddDays(int days) => new(_localTime.AddDays(days));
        public ManicTimeDate AddMinutes(int minutes) => new(_localTime.AddMinutes(minutes));
        public DateTime ToUtc() => _localTime.ToUniversalTime();
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftExtensions
    {
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<DayStartShift?>(DayStartShift.SettingKey) ?? DayStartShift.Current;

        /// <summary>The start of the shifted day that holds this time.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date + dayStartShift;

        public static DateTime AsStartDate(this DateTime time, DayStartShift dayStartShift) => time.AsStartDate((TimeSpan)dayStartShift);

        /// <summary>The calendar time the shifted time stands for: the shift taken off.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }

    public static class DateTimeHelper
    {
        /// <summary>A calendar's wall-clock time taken as this machine's local time.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Local);
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int date, TimeSpan dayStartShift) =>
            DateTime.MinValue.AddDays(date) + dayStartShift;

        public static DateTime AsEndDateTime(int date, TimeSpan dayStartShift) => AsStartDateTime(date, dayStartShift).AddDays(1);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour that depends only on the text.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 2166136261;
            foreach (var c in text)
                hash = (hash ^ c) * 16777619;
            return (int)(hash & 0xFFFFFF);
        }
    }

    public static class StringColorExtensions
    {
        /// <summary>"#RRGGBB" as an opaque ARGB value.</summary>
        public static int ToArgb(this string color) => unchecked((int)0xFF000000) | color.ToRgb();

        /// <summary>"#RRGGBB" as an RGB value.</summary>
        public static int ToRgb(this string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);

        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Local ? time : DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string title = null) =>
            string.IsNullOrEmpty(title) || title == displayName ? displayName : displayName + Environment.NewLine + title;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>
        /// The running instance of a COM server. This machine has no COM, so no server is running: it fails as
        /// Windows does for a server that is not running (MK_E_UNAVAILABLE).
        /// </summary>
        public static object GetActiveObject(string progId) =>
            throw new System.Runtime.InteropServices.COMException($"{progId} is not running", unchecked((int)0x800401E3));
    }

    public enum OlDefaultFolders
    {
        olFolderCalendar = 9
    }

    /// <summary>
    /// The mail client's category colours, numbered as its own enumeration; the names used here that it doesn't
    /// hold come after its last value.
    /// </summary>
    public enum OutlookCategoryColor
    {
        olCategoryColorNone = 0,
        olCategoryColorRed = 1,
        olCategoryColorOrange = 2,
        olCategoryColorPeach = 3,
        olCategoryColorGreen = 5,
        olCategoryColorOlive = 7,
        olCategoryColorBlue = 8,
        olCategoryColorPurple = 9,
        olCategoryColorSteel = 11,
        olCategoryColorDarkSteel = 12,
        olCategoryColorGray = 13,
        olCategoryColorBlack = 15,
        olCategoryColorDarkRed = 16,
        olCategoryColorDarkOrange = 17,
        olCategoryColorDarkPeach = 18,
        olCategoryColorDarkYellow = 19,
        olCategoryColorDarkGreen = 20,
        olCategoryColorDarkTeal = 21,
        olCategoryColorDarkOlive = 22,
        olCategoryColorDarkBlue = 23,
        olCategoryColorDarkPurple = 24,
        olCategoryColorDarkMaroon = 25,
        olCategoryColorBrown,
        olCategoryColorDarkRose,
        olCategoryColorDarkSlate,
        olCategoryColorPink,
        olCategoryColorRose,
        olCategoryColorSilver,
        olCategoryColorTan
    }
}
