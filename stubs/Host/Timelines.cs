// Stand-in of the host program's timeline API that the calendar plug-ins call: timelines and their types,
// activities and groups, the registries a plug-in fills, and the services the host hands to plug-ins.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ComponentModel;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public enum DataKind
    {
        Unknown,
        Access
    }

    public enum TimelineKind
    {
        Unknown,
        Event
    }

    /// <summary>A timeline: its type, its host-kept fields and a bag of plug-in properties.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string DefaultDisplayName => _getDefaultDisplayName(this);
        public ConcurrentDictionary<string, object> Properties { get; private set; } = new();
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string DisplayName { get; set; }
        public DataKind DataKind { get; set; }
        public TimelineKind TimelineKind { get; set; }
        public long Timestamp { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public Func<Task> RefreshTimeline { get; set; }
        public Func<DateTime?> GetLastRefreshTime { get; set; }
        public Action<double> CurrentDownloadProgress { get; set; }
        public Func<DateTime?> GetEarliestDataTimestamp { get; set; }
        public Func<DateTime?> GetLatestDataTimestamp { get; set; }

        public T GetPropertyValueOrDefault<T>(string key) =>
            Properties.TryGetValue(key, out var value) && value is T typed ? typed : default;

        /// <summary>The timeline as it is now, kept apart from later changes (as the host's store keeps a save).</summary>
        internal Timeline Copy()
        {
            var copy = (Timeline)MemberwiseClone();
            copy.Properties = new(Properties);
            return copy;
        }
    }

    /// <summary>A kind of timeline a plug-in adds, with what the host asks of it.</summary>
    public class TimelineType
    {
        public TimelineType(string spec, string name, Func<string> getDisplayName)
        {
            Name = name;
            GetDefaultDisplayName = getDisplayName;
        }

        public TimelineType(string name, string displayName, string description, Func<Timeline, string> getTimelineDisplayName)
        {
            Name = name;
            GetDefaultDisplayName = () => displayName;
            GetTimelineDisplayName = getTimelineDisplayName;
        }

        public TimelineType(global::ManicTime.Application.Plugins.PluginContext.Context.IPluginContext pluginContext, string name)
        {
            Name = name;
        }

        public string Name { get; }
        public List<string> DataSources { get; } = new();
        public Func<string> GetDefaultDisplayName { get; set; }
        public Func<Timeline, string> GetTimelineDisplayName { get; }
        public Func<bool> IsLoginRequired { get; set; }
        public Func<Timeline, DateTime?> GetStartTime { get; set; }
        /// <summary>
        /// Raised by the host's new-timeline page; the views added to the page get the timeline being
        /// edited as their DataContext.
        /// </summary>
        public event Func<NewTimelinePageViewPartArgs, Task> NewTimelinePageViewPart;

        public TimelineType WithAllowMultipleInstances(bool allow) => this;
    }

    public interface ITimelineEditorWindow
    {
        void NotifyExternalDataChanged();
    }

    public class NewTimelinePageViewPartArgs(ITimelineEditorWindow timelineEditorWindow)
    {
        public ITimelineEditorWindow TimelineEditorWindow { get; } = timelineEditorWindow;
        public List<(string Title, string Description, object View)> Views { get; } = new();

        public void AddView(string title, string description, object view) => Views.Add((title, description, view));
    }

    public interface ITimelineFactory
    {
        Timeline Create(string sourceTypeName, string timelineTypeName);
    }

    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
        public System.Windows.Media.Color CalendarColor { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public string SubjectIconName { get; set; }
        public object SubjectIcon { get; set; }
        public Activity[] SubActivities { get; set; } = Array.Empty<Activity>();
    }

    public class SingleGroupActivity : Activity
    {
    }

    public class ActivityType(string name, string displayName, Func<Activity> create)
    {
        public string Name { get; } = name;
        public Func<Activity> Create { get; } = create;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; set; } = Guid.NewGuid().ToString("N");
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string SourceId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Icons
{
    public class GlobalResourceCache
    {
        public static GlobalResourceCache Instance { get; } = new();

        private readonly ConcurrentDictionary<string, object> _icons = new();

        public object GetIcon(string name) => _icons.GetOrAdd(name, n => n);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query = null, DefaultNodeBehavior defaultNodeBehavior = default);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Default
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult(Activity[] activities, Finkit.ManicTime.Plugins.Folders.Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Finkit.ManicTime.Plugins.Folders.Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ComponentModel
{
    public class SourceType(string name, Func<string> getDisplayName, int order)
    {
        public string Name { get; } = name;

        // The host shows these in its list of sources; nothing here reads them.
        public SourceType WithHelpTopic(string helpTopic) => this;
        public SourceType WithIcon32Path(string path) => this;
        public SourceType WithGetDescription(Func<string> getDescription) => this;
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ComponentModel.Registry
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline;
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, Finkit.ManicTime.Plugins.IActivityFetcher fetcher);
    }

    /// <summary>The host's registries: what plug-ins register, kept by name for the host to use.</summary>
    public class Registry : ITimelineTypeRegistry, ISourceTypeRegistry
    {
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<object>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Finkit.ManicTime.Plugins.IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline => TimelineFactories[timelineTypeName] = create;
        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;
        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) => EntityFactories[timelineTypeName] = () => create();
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create) => AddTimelineViewModelFactories[sourceTypeName] = create;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, Finkit.ManicTime.Plugins.IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    public interface IPE
    {
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves a copy of a timeline to the host's store, giving it a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        public List<Timeline> Saved { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            var saved = timeline.Copy();
            saved.Timestamp++;
            lock (Saved)
                Saved.Add(saved);
            return Task.FromResult(saved);
        }
    }
}

namespace Finkit.ManicTime.Client.Common.Services.Plugins.PluginCommands.Types
{
    public interface ITimelineCommandService
    {
    }
}

namespace ManicTime.Application.Plugins.PluginContext.Context
{
    public interface IPluginContext
    {
        Finkit.ManicTime.Plugins.ITranslator CreateTranslator(string path);

        void AddTimelineType<T>(TimelineType timelineType, Func<T> create,
            Action<T, Func<Task>> setRefreshTimeline,
            Action<T, Func<DateTime?>> setGetLastRefreshTime,
            Action<T, Action<double>> setCurrentDownloadProgress,
            Action<T, Func<DateTime?>> setGetEarliestDataTimestamp,
            Action<T, Func<DateTime?>> setGetLatestDataTimestamp) where T : Timeline;
    }
}
