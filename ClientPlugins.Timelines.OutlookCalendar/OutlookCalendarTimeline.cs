/*
 * Keeps the chosen calendars and the category flag in the timeline's Properties dictionary under
 * named keys, not in fields. On a read where the key is missing, each getter assigns its default
 * through its own setter, so the default is stored in Properties.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            // With no stored list, an empty list is created and written to Properties before it is
            // returned.
            return GetPropertyValueOrDefault<List<OutlookCalendar>>(OutlookCalendarNames.OUTLOOKCALENDARS) ?? (OutlookCalendars = new List<OutlookCalendar>());
        }

        set
        {
            Properties[OutlookCalendarNames.OUTLOOKCALENDARS] = value;
        }
    }

    public bool UseCategories
    {
        get
        {
            // Reading the value as bool? tells a missing key apart from a stored false. Only a
            // missing key becomes true and is stored.
            return GetPropertyValueOrDefault<bool?>(OutlookCalendarNames.USECATEGORIES) ?? (UseCategories = true);
        }

        set
        {
            Properties[OutlookCalendarNames.USECATEGORIES] = value;
        }
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
