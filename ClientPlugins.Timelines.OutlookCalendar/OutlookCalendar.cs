/*
 * Holds one chosen calendar's name, colour value and folder identifier.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendar
{
    public string Name { get; set; }

    public int Color { get; set; }

    public string OutlookCalendarId { get; set; }
}
