using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.Data;
using Finkit.ManicTime.Shared;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// Service configurator for the File Explorer plugin.
    /// Registers the FileExplorerRetriever with the dependency injection container.
    /// </summary>
    public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// Configures services for the File Explorer plugin.
        /// </summary>
        /// <param name="services">The service collection to configure</param>
        public void ConfigureServices(IServiceCollection services)
        {
            // Register the FileExplorerRetriever as an IDocumentRetreiver
            services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
        }
    }
}
