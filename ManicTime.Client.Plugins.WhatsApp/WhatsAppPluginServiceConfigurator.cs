/*
 * Registers the plugin's document retriever with dependency injection so the tracker can resolve
 * it as an IDocumentRetreiver.
 */
using ManicTime.Client.Plugins.WhatsApp;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Plugins.WhatsApp;

public class WhatsAppPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // As a singleton, one automation path serves every lookup.
        services.AddSingleton<IDocumentRetreiver, WhatsAppRetriever>();
    }
}
