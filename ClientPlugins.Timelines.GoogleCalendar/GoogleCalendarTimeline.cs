/*
 * Stores a timeline's group color and chosen calendars in the base Timeline's Properties store
 * under string keys; the constructor only forwards its arguments to the base.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>("GroupColor"); }
            set { Properties["GroupColor"] = value; }
        }

        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>("CalendarsToShow"); }
            // The setter's key must match the getter's key, or a stored list would not be read
            // back.
            set { Properties["CalendarsToShow"] = value; }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
