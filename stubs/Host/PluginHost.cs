// Stand-in of the host program's part in loading a plug-in: the container with the host's services, the
// plug-in's configurator, its [Plugin] classes, and the document tracking that asks the retrievers.
using System.Reflection;
using Finkit.ManicTime.Client.Common.Services.Plugins.PluginCommands.Types;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ComponentModel.Registry;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Application.Plugins.PluginContext.Context;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Client.Host;

public sealed class PluginHost : IDisposable
{
    private readonly ServiceProvider _services;

    /// <param name="settings">Host settings that hold before the plug-in loads.</param>
    public PluginHost(Assembly pluginAssembly, string assemblyDir, string contentDir, string dataDir,
        IEnumerable<KeyValuePair<string, object>> settings = null)
    {
        Settings = new GlobalAppSettings(dataDir);
        foreach (var (key, value) in settings ?? [])
            Settings.Set(key, value);
        PluginContext = new PluginContext(pluginAssembly.GetName().Name, assemblyDir, contentDir, Registry);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(Settings);
        services.AddSingleton(PluginContext);
        services.AddSingleton<IPluginContext>(PluginContext);
        services.AddSingleton<ITimelineTypeRegistry>(Registry);
        services.AddSingleton<ISourceTypeRegistry>(Registry);
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton<ITimelineEntityFactory>(new EntityFactory(Registry));
        services.AddSingleton<ITimelineFactory>(new TimelineFactory(Registry));
        services.AddSingleton(MessageClient);
        services.AddSingleton<IPE, HostPE>();
        services.AddSingleton<ITimelineCommandService, TimelineCommandService>();

        var types = LoadableTypes(pluginAssembly);
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var configurator = type.GetConstructors()[0].GetParameters().Length == 0
                ? (IServiceConfigurator)Activator.CreateInstance(type)
                : (IServiceConfigurator)Activator.CreateInstance(type, PluginContext);
            var before = services.Count;
            configurator.ConfigureServices(services);
            ConfiguredServices.AddRange(services.Skip(before).Select(d => d.ServiceType));
        }
        // The host hands out a factory for each class a plug-in registers.
        foreach (var serviceType in services.Select(d => d.ServiceType).Where(t => t.IsClass && !t.IsGenericTypeDefinition).Distinct().ToList())
            services.AddSingleton(typeof(Func<>).MakeGenericType(serviceType), provider =>
                typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(serviceType).Invoke(null, new object[] { provider }));
        _services = services.BuildServiceProvider();

        Plugins = types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
            .Select(t => ActivatorUtilities.CreateInstance(_services, t))
            .ToList();

        // A plug-in may expose its timeline and activity types instead of registering them: the host takes
        // them, with the plug-in's timeline class made for the exposed type.
        foreach (var plugin in Plugins)
        {
            foreach (var property in plugin.GetType().GetProperties())
            {
                if (property.GetValue(plugin) is TimelineType timelineType)
                {
                    var timelineClass = types.Single(t => t.IsSubclassOf(typeof(Timeline)));
                    Registry.RegisterTimeline(timelineType);
                    Registry.TimelineFactories[timelineType.Name] = () => (Timeline)Activator.CreateInstance(timelineClass, timelineType,
                        timelineType.Name, timelineType.Name, timelineType.GetTimelineDisplayName);
                }
                else if (property.GetValue(plugin) is ActivityType activityType)
                    Registry.EntityFactories[activityType.Name] = activityType.Create;
            }
        }
        _pluginTypes = types;

        var registered = _services.GetServices<IDocumentRetreiver>().ToList();
        var attributed = types
            .Where(t => t.GetCustomAttribute<DocumentRetreiverAttribute>() != null && registered.All(r => r.GetType() != t))
            .Select(t => (IDocumentRetreiver)ActivatorUtilities.CreateInstance(_services, t));
        DocumentRetreivers = registered.Concat(attributed)
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? int.MaxValue)
            .ToList();
    }

    private readonly Type[] _pluginTypes;

    public Registry Registry { get; } = new();
    public List<Type> ConfiguredServices { get; } = new();
    public TimelinesMessageClient MessageClient { get; } = new();
    public GlobalAppSettings Settings { get; }
    public PluginContext PluginContext { get; }
    public IServiceProvider Services => _services;
    public IReadOnlyList<object> Plugins { get; }
    public IReadOnlyList<IDocumentRetreiver> DocumentRetreivers { get; }

    /// <summary>Asks each retriever in call order; the first document wins.</summary>
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        foreach (var retreiver in DocumentRetreivers)
        {
            var document = retreiver.GetDocument(application);
            if (document != null)
                return document;
        }
        return null;
    }

    /// <summary>A timeline of a registered type, as the host makes one from its store.</summary>
    public Timeline CreateTimeline(string timelineTypeName) => CreateTimeline(Registry, timelineTypeName, timelineTypeName);

    private static Timeline CreateTimeline(Registry registry, string sourceTypeName, string timelineTypeName)
    {
        var timeline = registry.TimelineFactories[timelineTypeName]();
        timeline.SourceTypeName = sourceTypeName;
        timeline.DataKind = DataKind.Access;
        timeline.TimelineKind = TimelineKind.Event;
        return timeline;
    }

    /// <summary>The plug-in's day view loader: the one it registered, else the one in its container.</summary>
    public IDayViewLoader DayViewLoader => Registry.DayViewLoaders.Values.SingleOrDefault() ?? Resolve<IDayViewLoader>();

    /// <summary>The plug-in's activity fetcher: the one it registered, else the one in its container.</summary>
    public IActivityFetcher ActivityFetcher => Registry.ActivityFetchers.Values.SingleOrDefault() ?? Resolve<IActivityFetcher>();

    private T Resolve<T>() => (T)_services.GetRequiredService(_pluginTypes.Single(t => typeof(T).IsAssignableFrom(t)));

    /// <summary>The assembly's types that load here (those built on WPF types don't, where WPF doesn't run).</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    private static Func<T> Factory<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

    public void Dispose()
    {
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        _services.Dispose();
    }

    private sealed class EntityFactory(Registry registry) : ITimelineEntityFactory
    {
        public T Create<T>(Timeline timeline) where T : class, new() =>
            registry.EntityFactories.TryGetValue(timeline.TimelineType.Name, out var create) && create() is T entity ? entity : new T();
    }

    private sealed class TimelineFactory(Registry registry) : ITimelineFactory
    {
        public Timeline Create(string sourceTypeName, string timelineTypeName) => CreateTimeline(registry, sourceTypeName, timelineTypeName);
    }

    private sealed class HostPE : IPE
    {
    }

    private sealed class TimelineCommandService : ITimelineCommandService
    {
    }
}
