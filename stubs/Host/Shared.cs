// Stand-in of the host program's shared services that the plug-ins call: settings, logging, I/O retry, plug-in context.
namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public static class PluginConstants
    {
        public const string JumpListPluginEnabledSettingKey = "Plugins.JumpList.Enabled";
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.Plugins.ComponentModel.Registry;

    /// <summary>What the host tells a plug-in of itself, and the host's calls a plug-in makes through it.</summary>
    public class PluginContext : global::ManicTime.Application.Plugins.PluginContext.Context.IPluginContext
    {
        private readonly Registry _registry;

        public PluginContext(string spec, string assemblyDir, string contentDir, Registry registry)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
            _registry = registry;
        }

        public string Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }

        public ITranslator CreateTranslator(string path) => new Translator();

        public void AddTimelineType<T>(TimelineType timelineType, Func<T> create,
            Action<T, Func<Task>> setRefreshTimeline,
            Action<T, Func<DateTime?>> setGetLastRefreshTime,
            Action<T, Action<double>> setCurrentDownloadProgress,
            Action<T, Func<DateTime?>> setGetEarliestDataTimestamp,
            Action<T, Func<DateTime?>> setGetLatestDataTimestamp) where T : Timeline
        {
            _registry.RegisterTimeline(timelineType);
            _registry.RegisterTimelineFactory(timelineType.Name, () =>
            {
                var timeline = create();
                setRefreshTimeline(timeline, () => Task.CompletedTask);
                setGetLastRefreshTime(timeline, () => null);
                setCurrentDownloadProgress(timeline, _ => { });
                setGetEarliestDataTimestamp(timeline, () => null);
                setGetLatestDataTimestamp(timeline, () => null);
                return timeline;
            });
        }
    }

    /// <summary>The host's translations are not here: a key stands for its text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
    }

    /// <summary>The host's settings: values by key, a data folder, and subscribers told of each change.</summary>
    public class GlobalAppSettings
    {
        private readonly object _lock = new();
        private readonly string _dataDir;
        private Dictionary<string, object> _values = new();
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataDir)
        {
            _dataDir = dataDir;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_lock)
                return new Snapshot(new Dictionary<string, object>(_values), _dataDir);
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(object scope, bool refresh) => GetSnapshot();

        public void Set(string key, object value)
        {
            lock (_lock)
                _values = new Dictionary<string, object>(_values) { [key] = value };
            Changed?.Invoke(GetSnapshot());
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChange)
        {
            Action<IGlobalAppSettingsSnapshot> safe = s =>
            {
                try { onChange(s); }
                catch (Exception e) { Logging.ApplicationLog.WriteError(e); }
            };
            Changed += safe;
            return new Unsubscriber(() => Changed -= safe);
        }

        private sealed class Unsubscriber(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(Dictionary<string, object> values, string dataDir) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? (T)value : default;
            public string DataDir() => dataDir;
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("error: " + exception.Message);
        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs the action, retrying an I/O failure a few times before letting it through.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (attempt < 5)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
