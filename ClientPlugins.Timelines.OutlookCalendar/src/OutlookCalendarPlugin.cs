/*
 * Wires the Outlook calendar timeline into the host. The plugin constructor registers one timeline
 * type and, under a single source type key, a timeline factory, a day view loader, an add-timeline
 * view model factory and an activity fetcher. The service configurator puts those dependencies in
 * the container. OutlookCalendarTimeline keeps its settings, the chosen calendars and the category
 * flag, in the timeline's Properties bag and writes defaults back on first read.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    /// <summary>
    /// Translation key that resolves to ManicTime.Plugin.OutlookCalendar.Name; both the timeline
    /// type and the source type look up their display names through it lazily.
    /// </summary>
    private const string NamePropKey = $"ManicTime.Plugin." + nameof(OutlookCalendar) + ".Name";

    public const string SourceTypeName = $"ManicTime/{nameof(OutlookCalendar)}";
    /// <summary>
    /// Holds the same string as SourceTypeName; the factory below is keyed by the source name,
    /// while the type itself carries this name.
    /// </summary>
    public const string TimelineTypeName = $"ManicTime/{nameof(OutlookCalendar)}";

    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(NamePropKey))
            .WithAllowMultipleInstances();

        // Each call builds a fresh timeline that shares the one timelineType instance and falls
        // back to the type's default display name.
        timelineTypeRegistry.RegisterTimelineFactory(SourceTypeName, () =>
        {
            return new OutlookCalendarTimeline(
                timelineType,
                NamePropKey,
                nameof(OutlookCalendar),
                timeline => timeline.TimelineType.GetDefaultDisplayName());
        });

        timelineTypeRegistry.RegisterTimeline(timelineType);

        sourceTypeRegistry.RegisterSourceType(new SourceType(
            SourceTypeName,
            () => translator.GetTranslation(NamePropKey)));

        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);

        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
    }
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Loader and fetcher are each a single shared instance, while the wizard view model is
        // transient, so each resolution gives a new one.
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
    }
}

public class OutlookCalendar
{
    public string Name { get; set; }
    public int Color { get; set; }
    public string OutlookCalendarId { get; set; }
}

public class OutlookCalendarTimeline : Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            // When nothing is stored yet, an empty list is written back through the setter before
            // it is returned, so the caller holds the stored instance and any items it adds are
            // kept.
            var calendars = GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars));
            if (calendars == null)
                calendars = OutlookCalendars = new();
            return calendars;
        }
        set { Properties[nameof(OutlookCalendars)] = value; }
    }

    public bool UseCategories
    {
        get
        {
            var value = GetPropertyValueOrDefault<bool?>(nameof(UseCategories));
            // A missing value defaults to true and is saved at once, so the flag reads as enabled
            // until it is set to false.
            if (value == null)
                return UseCategories = true;
            else
                return value ?? false;
        }
        set { Properties[nameof(UseCategories)] = value; }
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
