using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>
    /// A calendar of the signed-in account.
    /// </summary>
    public class Office365CalendarData
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        private string _color;

        /// <summary>
        /// "#RRGGBB", or null when the calendar uses the default colour (the service sends it empty).
        /// </summary>
        [JsonPropertyName("hexColor")]
        public string Color
        {
            get => _color;
            set => _color = string.IsNullOrEmpty(value) ? null : value;
        }

        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// One event of a calendar view.
    /// </summary>
    public class Office365CalendarItem
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("subject")]
        public string Subject { get; set; }

        [JsonPropertyName("location")]
        public Office365Location Location { get; set; }

        [JsonPropertyName("categories")]
        public List<string> Categories { get; set; }

        [JsonPropertyName("isAllDay")]
        public bool IsAllDay { get; set; }

        [JsonPropertyName("start")]
        public Office365DateTimeTimeZone Start { get; set; }

        [JsonPropertyName("end")]
        public Office365DateTimeTimeZone End { get; set; }
    }

    public class Office365Location
    {
        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A wall-clock time and the name of the time zone it is in.
    /// </summary>
    public class Office365DateTimeTimeZone
    {
        [JsonPropertyName("dateTime")]
        public DateTime DateTime { get; set; }

        [JsonPropertyName("timeZone")]
        public string TimeZone { get; set; }
    }

    /// <summary>
    /// The mailbox's time zone setting.
    /// </summary>
    public class Office365TimeZone
    {
        [JsonPropertyName("value")]
        public string TimeZone { get; set; }
    }

    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, Office365CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }

        public Office365CalendarItem[] Items { get; }
    }

    /// <summary>
    /// An event's start and end in local time.
    /// </summary>
    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }
}
