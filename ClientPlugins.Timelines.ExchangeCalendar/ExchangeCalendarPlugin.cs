/*
 * Registers the Exchange calendar source with the host when the plugin is constructed. The
 * constructor receives registries and services by injection. It defines a timeline type that
 * allows multiple instances and registers factories for ExchangeCalendarTimeline and its
 * SingleGroupActivity entities. It then registers a source type with a translated name, a
 * translated description, a help topic and an icon. Finally it registers the add-timeline view
 * model factory, the day-view loader and the activity fetcher. The timeline registrations are
 * keyed by the timeline type name, and the source registrations by the source type name.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins.Importing.Models;
using Finkit.ManicTime.ClientPluginsBase.Timelines.Office365Calendar;
using Finkit.ManicTime.Client.ViewModels.Timelines.Office365Calendars;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.Timelines;
using Finkit.ManicTime.Client.Views.Timelines.Icm;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ComponentModel;
using Finkit.ManicTime.Shared.Plugins.ComponentModel.Registry;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Client.Importing;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string NameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, ExchangeCalendarDayViewLoader loader, 
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel, 
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // The name delegate calls the translator each time it runs, so the current translation
            // is used rather than one captured at construction.
            var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances(true);

            // Each call builds a new timeline bound to the shared timelineType. Its display-name
            // delegate defers to the type's default display name.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
                new ExchangeCalendarTimeline(
                    timelineType,
                    "Exchange Calendar",
                    "Exchange Calendar",
                    tl => tl.TimelineType.GetDefaultDisplayName!()));

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Entities of this timeline type are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(new SourceType(
                    ExchangeCalendarLoaderPluginConstants.SourceTypeName, 
                    () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceTypes.ExchangeCalendar.Name"),
                    0)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("icons/exchangecalendar_tl32.bmp")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceTypes.ExchangeCalender.Description")));

            // A factory delegate is registered rather than an instance, so each request gets a new
            // view model.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);

            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
        }

    }
}
