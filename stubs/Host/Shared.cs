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
    public class PluginContext
    {
        public PluginContext(string assemblyDir, string contentDir)
        {
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string AssemblyDir { get; }
        public string ContentDir { get; }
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
