/*
 * Registers a calendar timeline type with the host, and all of the setup happens in the
 * constructor. It builds a TimelineType that uses one constant as its data source and type name,
 * has a translated default display name and needs no login. Its start time comes from the injected
 * fetcher. It then registers OutlookCalendarTimeline with a factory and setter callbacks, through
 * which the host assigns refresh, progress and timestamp delegates to each new timeline. Last, it
 * adds a wizard view for connecting calendars.
 */
using System;
using System.Threading.Tasks;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Common.Services.Plugins.PluginCommands.Types;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using ManicTime.Application.Plugins.PluginContext.Context;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    private const string PluginName = "ManicTime.Plugin.OutlookCalendar.Name";
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    // ReSharper disable once InconsistentNaming
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarPlugin(ITimelineCommandService timelineCommandService, IPluginContext pluginContext, OutlookCalendarActivityFetcher fetcher)
    {
// ReSharper disable once StringLiteralTypo
        var translator = pluginContext.CreateTranslator("Timelines/OutlookCalendar");

        var timelineType = new TimelineType(pluginContext, TimelineTypeName);

        // The data source name is the same value as the type name.
        timelineType.DataSources.Add(TimelineTypeName);

        // The default display name is the translated plug-in name.
        timelineType.GetDefaultDisplayName = () => translator.GetTranslation(PluginName);

        timelineType.IsLoginRequired = () => false;

        // Any exception from the fetcher is swallowed and the lambda returns null, so a failed
        // lookup never reaches the host.
        timelineType.GetStartTime = timeline =>
        {
            try
            {
                return fetcher.GetStartTime(timeline);
            }
            catch (Exception)
            {
                return null;
            }
        };

        // Each new timeline gets TimelineTypeName as both its type name and its generic type name.
        // The paired lambdas let the host assign its refresh, progress and timestamp delegates to
        // the timeline.
        pluginContext.AddTimelineType<OutlookCalendarTimeline>(
            timelineType,
            () => new OutlookCalendarTimeline(
                timelineType,
                TimelineTypeName,
                TimelineTypeName,
                t => t.TimelineType.GetDefaultDisplayName()),
            (t, set) => t.RefreshTimeline = set,
            (t, get) => t.GetLastRefreshTime = get,
            (t, set) => t.CurrentDownloadProgress = set,
            (t, get) => t.GetEarliestDataTimestamp = get,
            (t, get) => t.GetLatestDataTimestamp = get);

        timelineType.NewTimelinePageViewPart += args =>
        {
            args.AddView(
                translator.GetTranslation("ConnectOutlookCalendarButtonText"),
                translator.GetTranslation("ConnectOutlookCalendarReadMoreText"),
                new AddOutlookCalendarSourceTimelineView { EventHandler = args.TimelineEditorWindow.NotifyExternalDataChanged }
            );

            // No asynchronous work is done, so the handler returns an already completed task.
            return Task.CompletedTask;
        };
    }
}
