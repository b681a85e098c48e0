/*
 * Builds the plugin's two retrievers by hand and registers those same instances as singletons. The
 * title retriever is registered both under its own type and as IDocumentRetreiver, so both lookups
 * resolve to one object.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
  /// <summary>
  /// Configures <see cref="CustomTitleRetreiver"/> and <see cref="JumpListRecentFileRetriever"/>
  /// </summary>
  public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
  {
    private readonly PluginContext _pluginContext;

    /// <summary>
    /// Creates an instance of <see cref="CustomTitlePluginServiceConfigurator"/>
    /// </summary>
    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
      _pluginContext = pluginContext;
    }

    /// <inheritdoc />
    public void ConfigureServices(IServiceCollection services)
    {
      // Created first because the title retriever's constructor takes it, and the same instance is
      // registered below.
      var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();

      var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);
      services.AddSingleton(customTitleRetreiver);
      services.AddSingleton(jumpListRecentFileRetriever);
      services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
    }
  }
}
