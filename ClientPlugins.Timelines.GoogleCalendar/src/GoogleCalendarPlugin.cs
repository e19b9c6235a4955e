/*
 * Registers the Google Calendar timeline with the host as soon as the plugin is constructed. It
 * builds one timeline type that allows multiple instances and registers it together with a factory
 * that produces GoogleCalendarTimeline objects. It then registers a source type under the same
 * name, along with its day view loader, its add-timeline view model factory and its activity
 * fetcher. The source type and the timeline type share one name string, and every registration
 * here keys on SourceTypeName.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string TimelineDisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The display name is passed as a lambda, so the translation is looked up each time the
        // name is needed rather than once at registration.
        var timelineType = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(TimelineDisplayNameKey))
            .WithAllowMultipleInstances();

        // Every call of this factory creates a new timeline; its default display name comes from
        // the timeline type's translated name.
        timelineTypeRegistry.RegisterTimelineFactory(SourceTypeName, () =>
        {
            return new GoogleCalendarTimeline(
                timelineType,
                TimelineDisplayNameKey,
                "GoogleCalendar",
                timeline => timeline.TimelineType.GetDefaultDisplayName());
        });

        timelineTypeRegistry.RegisterTimeline(timelineType);

        sourceTypeRegistry.RegisterSourceType(new SourceType(
                SourceTypeName,
                () => translator.GetTranslation(TimelineDisplayNameKey))
            .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

        // The loader, view model factory and fetcher are all keyed by SourceTypeName, which has to
        // match the source type registered just above.
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);

        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
    }
}
