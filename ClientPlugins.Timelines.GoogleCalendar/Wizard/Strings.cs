namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Translation keys of the wizard, and the message it shows itself.
    /// </summary>
    public static class Strings
    {
        public const string GoogleCalendar = "ManicTime.Plugin.GoogleCalendar.Name";
        public const string SomeGoogle = "ManicTime.Plugin.GoogleCalendar.SomeGoogle";
        public const string GoogleCalendarDefaultName = "ManicTime.Plugin.GoogleCalendar.DefaultName";
        public const string GoogleCalendarNoCheckedCalendarsError = "Tick at least one calendar to show.";
    }
}
