/*
 * Describes the Google Calendar timeline and activity types to the plugin host. The constructor
 * looks up the translated name and description, builds a timeline type whose display name comes
 * from the type's default, and an activity type whose factory creates single-group activities.
 * Both are exposed as read-only properties.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// Source type and timeline type use the same identifier string.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string NamePropertyTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(PluginContext pluginContext, ITranslator translator)
    {
        var name = translator.GetTranslation(NamePropertyTranslationKey);
        var googleCalendarTimelineType = new TimelineType(TimelineTypeName, name,
            translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description"),
            timeline => timeline.TimelineType.GetDefaultDisplayName());
        TimelineType = googleCalendarTimelineType;
        // Reuses the translated timeline name as the activity type's name.
        GroupActivityType = new ActivityType(SourceTypeName, name, () => new SingleGroupActivity());

    }

    public TimelineType TimelineType { get; }
    public ActivityType GroupActivityType { get; }
}
