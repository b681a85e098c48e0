/*
 * Registers the plugin's services in the dependency-injection container. Authentication,
 * credentials, calendar service, data access, the day-view loader and the activity fetcher are
 * singletons, so each has one instance shared by all of its consumers. The source wizard view
 * model is transient.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<ManicTime.Office365Calendar.DataAccessApi>();
        
        // Wizard
        services.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>();
        
        // Day provider
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        
        // Loader
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
    }
}
