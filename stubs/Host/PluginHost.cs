// Stand-in of the host program's part in loading a plug-in: the container with the host's services, the
// plug-in's configurator, its [Plugin] classes, and the document tracking that asks the retrievers.
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Client.Host;

public sealed class PluginHost : IDisposable
{
    private readonly ServiceProvider _services;

    public PluginHost(Assembly pluginAssembly, string assemblyDir, string contentDir, string dataDir)
    {
        Settings = new GlobalAppSettings(dataDir);
        PluginContext = new PluginContext(assemblyDir, contentDir);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(Settings);
        services.AddSingleton(PluginContext);

        var types = pluginAssembly.GetTypes();
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var configurator = type.GetConstructors()[0].GetParameters().Length == 0
                ? (IServiceConfigurator)Activator.CreateInstance(type)
                : (IServiceConfigurator)Activator.CreateInstance(type, PluginContext);
            configurator.ConfigureServices(services);
        }
        _services = services.BuildServiceProvider();

        Plugins = types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
            .Select(t => ActivatorUtilities.CreateInstance(_services, t))
            .ToList();

        var registered = _services.GetServices<IDocumentRetreiver>().ToList();
        var attributed = types
            .Where(t => t.GetCustomAttribute<DocumentRetreiverAttribute>() != null && registered.All(r => r.GetType() != t))
            .Select(t => (IDocumentRetreiver)ActivatorUtilities.CreateInstance(_services, t));
        DocumentRetreivers = registered.Concat(attributed)
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? int.MaxValue)
            .ToList();
    }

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

    public void Dispose()
    {
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        _services.Dispose();
    }
}
