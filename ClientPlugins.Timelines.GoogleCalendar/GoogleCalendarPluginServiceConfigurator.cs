/*
 * Registers the calendar services in the plugin's container. The calendar service is built once
 * here from the plugin content directory, the fetcher, importer and day view loader are singletons
 * built by the container, and the wizard view model is transient.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        // Transient, so each resolve gives a new wizard view model.
        services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
    }
}
