/*
 * Reads appointments from one or more mail-client calendars over late-bound COM and turns them
 * into activities assigned to groups; it also lists calendar folders and finds the earliest event
 * start. Each public entry point gets the application object, walks the MAPI namespace down to
 * folders and item collections through InvokeHelper, and releases the application object in a
 * finally block. GetEvents builds an OutlookGroups list from the namespace categories once. For
 * each calendar it then makes that calendar's group the list's default, so category lookups with
 * no match fall back to the calendar being read. When categories are not used, groups are made per
 * distinct subject instead.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// A group list in which DefaultGroup is the fallback for category lookups; category groups are
/// added to it directly through List.Add.
/// </summary>
public class OutlookGroups : List<Group>
{
    public Group DefaultGroup { get; private set; }
    /// <summary>
    /// The previous default is removed before the new one is added, so repeated calls leave only
    /// the latest default in the list next to the category groups. On the first call DefaultGroup
    /// is null, and Contains(null) is false unless a null was added.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
        if (Contains(DefaultGroup))
            Remove(DefaultGroup);

        DefaultGroup = defaultGroup;
        Add(DefaultGroup);
    }

    /// <summary>
    /// Maps Outlook category colors to RGB colors
    /// Original Outlook category colors: https://learn.microsoft.com/en-us/dotnet/api/microsoft.office.interop.outlook.outlookcolor
    /// Original category color RGB equivalent: https://support.microsoft.com/en-us/office/manage-colored-categories-the-office-calendar-378e27a9-db4e-406f-9afe-007856710d12
    /// </summary>

    public static int MapOutlookColorToColor(int outlookColor)
    {
        // Each listed category color value maps to fixed RGB components through ColorHelper. A
        // value outside the listed cases throws ArgumentOutOfRangeException, which GetEvents does
        // not catch, because it only catches COMException around the category loop.
        switch (outlookColor)
        {
            case (int)OutlookCategoryColor.olCategoryColorBlack:
                return ColorHelper.RgbValuesToColor(10, 10, 10);
            case (int)OutlookCategoryColor.olCategoryColorBlue:
                return ColorHelper.RgbValuesToColor(0, 73, 146);
            case (int)OutlookCategoryColor.olCategoryColorBrown:
                return ColorHelper.RgbValuesToColor(106, 31, 15);
            case (int)OutlookCategoryColor.olCategoryColorDarkBlue:
                return ColorHelper.RgbValuesToColor(4, 51, 102);
            case (int)OutlookCategoryColor.olCategoryColorDarkGreen:
                return ColorHelper.RgbValuesToColor(3, 77, 25);
            case (int)OutlookCategoryColor.olCategoryColorDarkMaroon:
                return ColorHelper.RgbValuesToColor(46, 3, 18);
            case (int)OutlookCategoryColor.olCategoryColorDarkOlive:
                return ColorHelper.RgbValuesToColor(51, 30, 13);
            case (int)OutlookCategoryColor.olCategoryColorDarkOrange:
                return ColorHelper.RgbValuesToColor(102, 33, 3);
            case (int)OutlookCategoryColor.olCategoryColorDarkPeach:
                return ColorHelper.RgbValuesToColor(74, 25, 11);
            case (int)OutlookCategoryColor.olCategoryColorDarkPurple:
                return ColorHelper.RgbValuesToColor(55, 6, 79);
            case (int)OutlookCategoryColor.olCategoryColorDarkRed:
                return ColorHelper.RgbValuesToColor(102, 3, 3);
            case (int) OutlookCategoryColor.olCategoryColorDarkRose:
                return ColorHelper.RgbValuesToColor(103, 3, 45);
            case (int)OutlookCategoryColor.olCategoryColorDarkSlate:
                return ColorHelper.RgbValuesToColor(15, 35, 47);
            case (int)OutlookCategoryColor.olCategoryColorDarkSteel:
                return ColorHelper.RgbValuesToColor(15, 43, 61);
            case (int)OutlookCategoryColor.olCategoryColorDarkTeal:
                return ColorHelper.RgbValuesToColor(3, 41, 51);
            case (int)OutlookCategoryColor.olCategoryColorDarkYellow:
                return ColorHelper.RgbValuesToColor(71, 49, 3);
            case (int)OutlookCategoryColor.olCategoryColorGray:
                return ColorHelper.RgbValuesToColor(40, 40, 40);
            case (int)OutlookCategoryColor.olCategoryColorGreen:
                return ColorHelper.RgbValuesToColor(41, 41, 41);
            case (int)OutlookCategoryColor.olCategoryColorNone:
                return ColorHelper.RgbValuesToColor(42, 42, 42);
            case (int)OutlookCategoryColor.olCategoryColorOlive:
                return ColorHelper.RgbValuesToColor(43, 44, 45);
            case (int)OutlookCategoryColor.olCategoryColorOrange:
                return ColorHelper.RgbValuesToColor(7, 46, 47);
            case (int)OutlookCategoryColor.olCategoryColorPeach:
                return ColorHelper.RgbValuesToColor(48, 49, 50);
            case (int)OutlookCategoryColor.olCategoryColorPink:
                return ColorHelper.RgbValuesToColor(51, 52, 3);
            case (int)OutlookCategoryColor.olCategoryColorPurple:
                return ColorHelper.RgbValuesToColor(53, 15, 54);
            case (int)OutlookCategoryColor.olCategoryColorRed:
                return ColorHelper.RgbValuesToColor(55, 56, 57);
            case (int)OutlookCategoryColor.olCategoryColorRose:
                return ColorHelper.RgbValuesToColor(58, 59, 60);
            case (int)OutlookCategoryColor.olCategoryColorSilver:
                return ColorHelper.RgbValuesToColor(61, 62, 63);
            case (int)OutlookCategoryColor.olCategoryColorSteel:
                return ColorHelper.RgbValuesToColor(64, 65, 66);
            case (int)OutlookCategoryColor.olCategoryColorTan:
                return ColorHelper.RgbValuesToColor(67, 68, 37);
            default:
                throw new ArgumentOutOfRangeException("Invalid Outlook color value.");
        }
    }

    public Group GetGroup(string categories)
    {
        // SetDefaultGroup must have been called first; GetEvents does this for each calendar
        // before it reads that calendar's items.
        if (DefaultGroup == null)
            throw new Exception("Unable to create OutlookGroups, default group is needed.");

        if (string.IsNullOrEmpty(categories))
            return DefaultGroup;

        // resolve group
        // multiple categories are separeted by comma, we're using the first category value only.
        string key = categories.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).First().Trim();
        // The first comma-separated category, trimmed, is matched exactly and case-sensitively
        // against DisplayName. For example, "Travel, Work" looks up "Travel", and a name with no
        // matching group falls back to DefaultGroup.
        Group group = this.FirstOrDefault(g => g.DisplayName == key);
        if (group == null)
            group = DefaultGroup;
        return group;
    }
}
public static class OutlookCalendarImporter
{
    /// <summary>
    /// Returns activities for the appointments of all given calendars that pass the range test, in
    /// calendar order and, within a calendar, in the order of the sorted items. Timed items are
    /// clipped to [from, to], while all-day items span the whole range. getNewGroup and
    /// getNewActivity supply blank objects that this method fills in.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        object outlookApp = null;

        try
        {
            outlookApp = GetOutlookApplication();

            object session = InvokeHelper(outlookApp, "Session", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());
            List<Activity> outlookEvents = new List<Activity>();
            var groups = new OutlookGroups();
            object mapiNamespace = InvokeHelper(outlookApp, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, new object[] { "MAPI" });

            try
            {
                // Category groups are read once and shared by all calendars. If the namespace
                // throws a COMException here, the list has no category groups and GetGroup can
                // only return each calendar's default.
                var cats = (System.Collections.IEnumerable)InvokeHelper(mapiNamespace, "Categories", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());

                foreach (var cat in cats)
                {
                    Group group = getNewGroup();
                    // The Color property comes back boxed and is unboxed to int before mapping; an
                    // unlisted value throws out of GetEvents.
                    group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeHelper(cat, "Color", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>()));
                    group.DisplayName = InvokeHelper(cat, "Name", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>()).ToString();
                    // The category name serves as display name, source id and display key;
                    // DisplayName is what GetGroup matches against.
                    group.SourceId = group.DisplayName;
                    group.DisplayKey = group.DisplayName;

                    groups.Add(group);
                }

                Marshal.ReleaseComObject(cats);
            }
            catch (COMException)
            {
                // skip categories
            }
            // Limit query to given time range
            string filter = "[Start] <= \"" + to.ToString("g") + "\"" + "AND [End] >= \"" + from.ToString("g") + "\"";

            foreach (var outlookCalendar in outlookCalendars)
            {
                object calendarFolder = GetCalendarFolder(session, mapiNamespace, outlookCalendar);

                var items = InvokeHelper(calendarFolder, "Items", System.Reflection.BindingFlags.InvokeMethod);

                // Subject groups live only for one calendar and are keyed by the lower-cased
                // subject, so the same subject in two calendars yields two separate group objects.
                var outlookGroupsUsed = new Dictionary<string, Group>();

                var group = getNewGroup();
                group.Color = outlookCalendar.Color;
                group.SourceId = outlookCalendar.OutlookCalendarId;
                group.DisplayName = outlookCalendar.Name;
                // DisplayKey is copied once DisplayName holds the calendar's name.
                group.DisplayKey = group.DisplayName;
                // Replacing the default for each calendar sends uncategorized or unmatched
                // appointments to the group of the calendar they came from. The previous
                // calendar's group leaves the list but stays referenced by the activities already
                // created.
                groups.SetDefaultGroup(group);

                // Recurring appointments are included as occurrences, and the collection is sorted
                // by start in ascending order (the false argument) before Restrict applies the
                // range filter built above.
                InvokeHelper(items, "IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, new object[] { true });
                InvokeHelper(items, "Sort", System.Reflection.BindingFlags.InvokeMethod, new object[] { "[Start]", false });

                // Filter events by time
                var restrictedItems = InvokeHelper(items, "Restrict", System.Reflection.BindingFlags.InvokeMethod, new[] { filter });

                // Items are walked with GetFirst and GetNext, which return null after the last
                // item and end the loop.
                dynamic item = InvokeHelper(restrictedItems, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);

                while (item != null)
                {
                    DateTime start = (DateTime) InvokeHelper(item, "Start", System.Reflection.BindingFlags.GetProperty);
                    DateTime end = (DateTime) InvokeHelper(item, "End", System.Reflection.BindingFlags.GetProperty);
                    var allDayEvent = (bool) InvokeHelper(item, "AllDayEvent", System.Reflection.BindingFlags.GetProperty);

                    // Timed appointments are kept only if they overlap [from, to] and have
                    // positive length, so a zero-length item is dropped even inside the range.
                    // All-day appointments are kept when their unshifted start falls on or before,
                    // and their end after, the day start of 'from' under dayStartShift. && binds
                    // tighter than ||, so the two branches are alternatives.
                    if (!allDayEvent && (start <= to && end >= from && start < end) || allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift) && DateTimeHelper.FromUnshiftedDateTime(end) > from.AsStartDate(dayStartShift))
                    {
                        string subject = InvokeHelper(item, "Subject", System.Reflection.BindingFlags.GetProperty).ToString();
                        string location = InvokeHelper(item, "Location", System.Reflection.BindingFlags.GetProperty).ToString();
                        string body = InvokeHelper(item, "Body", System.Reflection.BindingFlags.GetProperty).ToString();
                        string entryId = InvokeHelper(item, "EntryID", System.Reflection.BindingFlags.GetProperty).ToString();
                        string categories = InvokeHelper(item, "Categories", System.Reflection.BindingFlags.GetProperty).ToString();

                        var activity = getNewActivity();
                        activity.SourceId = entryId;

                        // The location is appended in parentheses only when present; for example,
                        // subject "Review" with location "Room 2" becomes "Review (Room 2)".
                        activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : " (" + location + ")");
                        
                        if (useCategories)
                        {
                            activity.Group = groups.GetGroup(categories);
                        }
                        else
                        {
                            // The first occurrence's casing sets the group name, and its color
                            // comes from RandomColorGenerator given the subject. Later subjects
                            // that differ only in case reuse that group, so "Standup" followed by
                            // "standup" both land in the group named "Standup".
                            string key = subject;
                            if (!outlookGroupsUsed.ContainsKey(key.ToLower()))
                            {
                                var grp = getNewGroup();
                                grp.DisplayName = key;
                                grp.DisplayKey = grp.DisplayName;
                                grp.Color = RandomColorGenerator.GetRandomColor(key);
                                grp.SourceId = key;
                                outlookGroupsUsed.Add(key.ToLower(), grp);
                            }
                            activity.Group = outlookGroupsUsed[key.ToLower()];
                        }

                        // Four cases: with body "x" and location "R" the text is "Body:x", a
                        // newline, then "R". With only the body it is "Body:x", with only the
                        // location it is "R", and with neither it is empty.
                        activity.TooltipDescription = (!string.IsNullOrEmpty(body) || !string.IsNullOrEmpty(location)) ? (string.IsNullOrEmpty(body) ? location : "Body:" + body + (string.IsNullOrEmpty(location) ? "" : Environment.NewLine + location)) : "";

                        // The combined text is kept in activityBody before TooltipDescription is
                        // overwritten, because both plugin formatters need it together with the
                        // display name.
                        string activityBody = activity.TooltipDescription;
                        activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, activityBody);
                        activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, activityBody);

                        if (allDayEvent)
                        {
                            // All-day appointments are stretched over the whole requested range
                            // and marked inactive instead of being clipped to their own times.
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Timed appointments are clamped to the range. For example, with from
                            // 09:00 and to 17:00, an item from 08:00 to 10:00 becomes 09:00 to
                            // 10:00.
                            activity.StartTime = (from > start) ? from : start;
                            activity.EndTime = (to < end) ? to : end;    
                        }

                        outlookEvents.Add(activity);
                    }

                    // Each item is released before the next one is fetched, so only one item COM
                    // object is held at a time.
                    Marshal.ReleaseComObject(item);
                    item = InvokeHelper(restrictedItems, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
                }
                // The item collection and folder are released per calendar, before the next
                // calendar's folder is opened.
                Marshal.ReleaseComObject(items);
                Marshal.ReleaseComObject(calendarFolder);
            }
            Marshal.ReleaseComObject(mapiNamespace);
            Marshal.ReleaseComObject(session);

            // The session and namespace are released only on this path, while the finally block
            // releases the application object on success and on failure.
            return outlookEvents.ToArray();
        }
        finally
        {
            if (outlookApp != null)
                Marshal.ReleaseComObject(outlookApp);
        }
    }

    /// <summary>
    /// The running mail client, or a new instance of it when it is not running.
    /// </summary>
    private static object GetOutlookApplication()
    {
        // First tries to attach to a running instance. A FileNotFoundException whose message
        // carries that specific code is logged and the attach is retried once, and any other
        // FileNotFoundException propagates. A COMException from either attempt is logged and
        // answered by creating a new instance from the ProgID.
        try
        {
            try
            {
                // This will throw a COMException exception when Outlook is not running
                return MarshalEx.GetActiveObject("Outlook.Application");
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // The Outlook.Application ProgID is not installed

                if (!ex.Message.Contains("0x80040154"))
                {
                    // unexpected
                    throw;
                }

                // Log it
                ApplicationLog.WriteError(ex);

                return MarshalEx.GetActiveObject("Outlook.Application");
            }
        }
        catch (COMException ex)
        {
            // log it
            ApplicationLog.WriteError(ex);

            // The ProgID was installed but Outlook is not running - use CreateInstance 
            // method to start outlook.exe and return an instance of it.

            // If Outlook is not installed you will get a "COMException was 
            // unhandled... class not registered error"

            return Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
        }
    }

    private static object GetCalendarFolder(object session, object mapiNamespace, OutlookCalendar outlookCalendar)
    {
        // A calendar without an id means the default calendar folder of the namespace; otherwise
        // its stored EntryID is resolved through the session.
        if (outlookCalendar.OutlookCalendarId == null)
            return InvokeHelper(mapiNamespace, "GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, OlDefaultFolders.olFolderCalendar);
        else
            return InvokeHelper(session, "GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, new object[] { outlookCalendar.OutlookCalendarId });
    }

    /// <summary>
    /// When the calendars' data starts: the start of their earliest event, null when they have none.
    /// </summary>
    public static DateTime? GetStartTime(List<OutlookCalendar> outlookCalendars)
    {
        object outlookApp = null;

        try
        {
            outlookApp = GetOutlookApplication();
            object session = InvokeHelper(outlookApp, "Session", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());
            object mapiNamespace = InvokeHelper(outlookApp, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, new object[] { "MAPI" });
            DateTime? earliest = null;

            // Each calendar's items are sorted by start in ascending order, so GetFirst yields its
            // earliest item. Unlike in GetEvents, IncludeRecurrences is not set here, and no range
            // filter is applied.
            foreach (var outlookCalendar in outlookCalendars)
            {
                object calendarFolder = GetCalendarFolder(session, mapiNamespace, outlookCalendar);
                var items = InvokeHelper(calendarFolder, "Items", System.Reflection.BindingFlags.InvokeMethod);
                InvokeHelper(items, "Sort", System.Reflection.BindingFlags.InvokeMethod, new object[] { "[Start]", false });

                dynamic item = InvokeHelper(items, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);
                if (item != null)
                {
                    DateTime start = (DateTime)InvokeHelper(item, "Start", System.Reflection.BindingFlags.GetProperty);
                    // Keeps the minimum across calendars. For example, first items starting at
                    // 10:00 and at 08:00 on the same day give 08:00. An empty calendar is skipped,
                    // and an empty list or all-empty calendars return null.
                    if (earliest == null || start < earliest)
                        earliest = start;
                    Marshal.ReleaseComObject(item);
                }
                Marshal.ReleaseComObject(items);
                Marshal.ReleaseComObject(calendarFolder);
            }
            Marshal.ReleaseComObject(mapiNamespace);
            Marshal.ReleaseComObject(session);

            return earliest;
        }
        finally
        {
            if (outlookApp != null)
                Marshal.ReleaseComObject(outlookApp);
        }
    }

    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        object outlookApp = null;

        try
        {
            // This entry point calls Activator.CreateInstance directly instead of
            // GetOutlookApplication, and it throws InvalidOperationException when the ProgID is
            // not registered.
            Type type = Type.GetTypeFromProgID("Outlook.Application");
            if (type == null)
            {
                throw new InvalidOperationException("Outlook is not installed.");
            }

            outlookApp = Activator.CreateInstance(type);
            dynamic mapiNamespace =
                InvokeHelper(outlookApp, "Session", System.Reflection.BindingFlags.GetProperty);
            dynamic folders = InvokeHelper(mapiNamespace, "Folders", System.Reflection.BindingFlags.GetProperty);

            var calendars = new List<OutlookCalendarFolder>();
            // The walk starts at the session's top-level folders, with an empty prefix and level
            // 0.
            GetFolders(calendars, "", folders, 0);

            Marshal.ReleaseComObject(mapiNamespace);
            Marshal.ReleaseComObject(folders);

            return calendars;
        }
        finally
        {
            if (outlookApp != null)
                Marshal.ReleaseComObject(outlookApp);
        }
    }

    /// <summary>
    /// Walks sibling folders of a Folders collection with GetFirst and GetNext, collecting folders
    /// whose DefaultItemType is 1 and recursing into their children under the rules below.
    /// </summary>
    private static void GetFolders(List<OutlookCalendarFolder> calendars, string prefix, object root, int level)
    {
        dynamic folder = InvokeHelper(root, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);

        while (folder != null)
        {
            try
            {
                int folderType = (int)InvokeHelper(folder, "DefaultItemType", System.Reflection.BindingFlags.GetProperty);
                var displayName = InvokeHelper(folder, "Name", System.Reflection.BindingFlags.GetProperty);

                // Matching folders are recorded with their EntryID, which GetCalendarFolder later
                // resolves through GetFolderFromID. The name is the chain of parent names joined
                // by " - ", for example "Mailbox - Calendar - Team".
                if (folderType == 1)
                {
                    var entryId = InvokeHelper(folder, "EntryID", System.Reflection.BindingFlags.GetProperty);
                    calendars.Add(new OutlookCalendarFolder
                    { 
                        Name = string.IsNullOrEmpty(prefix) ? displayName.ToString() : prefix + " - " + (displayName != null ? displayName.ToString() : null), 
                        Id = entryId.ToString() 
                    });
                }
                
                dynamic subFolders = InvokeHelper(folder, "Folders", System.Reflection.BindingFlags.GetProperty);

                // Levels 0 and 1 always recurse, so top-level folders, their children and their
                // grandchildren are all visited. From level 2 on, the walk goes deeper only
                // beneath folders whose DefaultItemType is 1.
                if (folderType == 1 || level <= 1)
                {
                    // recursively go down one lvl
                    GetFolders(
                        calendars, 
                        string.IsNullOrEmpty(prefix) ? displayName.ToString() : prefix + " - " + (displayName != null ? displayName.ToString() : null),
                        subFolders, 
                        level + 1);
                }

                Marshal.ReleaseComObject(subFolders);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // The folder is released and the walk advances in finally, so an exception in the
                // body does not stop the loop over siblings.
                Marshal.ReleaseComObject(folder);
                folder = InvokeHelper(root, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
            }
        }
    }

    private static dynamic InvokeHelper(object obj, string propertyName, System.Reflection.BindingFlags flags, params object[] parameters)
    {
        // Late-binds every COM call through reflection on the object's runtime type. The same
        // helper gets properties, sets properties and invokes methods depending on flags, and
        // parameters may be omitted for calls without arguments.
        return obj.GetType().InvokeMember(propertyName, flags, null, obj, parameters);
    }
}
