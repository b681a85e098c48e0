namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// Keys under which an Outlook calendar timeline keeps its settings in its properties.
/// </summary>
public static class OutlookCalendarNames
{
    public const string OUTLOOKCALENDARS = "OutlookCalendars";
    public const string USECATEGORIES = "UseCategories";
}
