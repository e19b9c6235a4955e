/*
 * Registers the Exchange calendar plugin with the host in its constructor. It creates a timeline
 * type that allows multiple instances, a factory for ExchangeCalendarTimeline, and an entity
 * factory that yields SingleGroupActivity objects. It also registers a source type with a help
 * topic, icon and description, followed by the day-view loader, the add-timeline view model
 * factory and the activity fetcher. All of these are keyed by the plugin constants, which hold the
 * same string, so the source and timeline keys match.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// Translation key handed to every new ExchangeCalendarTimeline.
    /// </summary>
    private const string DisplayKey = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(
                pluginContext.Spec,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation("ManicTime.Timeline.ExchangeCalendar"))
            .WithAllowMultipleInstances();

        // Each call to the factory builds a new timeline that shares the single timelineType
        // instance created above.
        timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () =>
        {
            return new ExchangeCalendarTimeline(
                timelineType,
                DisplayKey,
                "ExchangeCalendar",
                timeline => timeline.TimelineType.GetDefaultDisplayName());
        });

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // This is keyed by TimelineTypeName while the other registrations use SourceTypeName; both
        // constants are equal.
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterSourceType(new SourceType(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                () => translator.GetTranslation("ManicTime.Plugins.ExchangeCalendar.Source.NewCalendarName"),
                priority: 7)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Timelines/ExchangeCalendar/Resources/Images/ExchangeCalendar-32.png")
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Source.Description")));

        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            loader);

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);

        // The fetcher is injected, so the same instance serves every timeline of this source type.
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            exchangeCalendarActivityFetcher);
    }
}
