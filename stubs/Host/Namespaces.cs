// Stand-in of the host program's namespaces that the plug-ins import without calling anything in them:
// each holds one internal marker so that its using line compiles.

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.Data
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins.Helpers
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.Helpers
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.Importing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.ManicTimeRuleSystem
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.ViewModels.Timelines.Office365Calendars
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.Views.Timelines
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.Views.Timelines.Icm
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.ClientPluginsBase.Timelines.Office365Calendar
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Common.Info
{
    public static class TimelineSourceTypes
    {
        public const string GoogleCalendar = "ManicTime/GoogleCalendar";
    }
}

namespace Finkit.ManicTime.Common.WpfUtil.Bindings
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Plugins.Helpers
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Plugins.Tags
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Shared.Checks
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Shared.Configuration
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Shared.Settings
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    internal static class NamespaceMarker
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins.Importing.Models
{
    /// <summary>Property keys under which timelines migrated from the old password sign-in keep it.</summary>
    public static class TimelineEditorWizardStateLegacyProperties
    {
        public const string Username = "Username";
        public const string ServerPassword = "ServerPassword";
    }
}
