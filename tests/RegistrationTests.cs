/*
 * Loads every plug-in into one host and checks that the registry and the service container hand
 * out the expected concrete types for each source type name. AssertSourceType does these checks
 * for one name and returns the created timeline so the caller can test further on it.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Example;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;

namespace Tests;

public class RegistrationTests
{
    [Fact]
    public void Loading_the_plugins_registers_what_each_plugin_registers()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();

        // The custom-title plug-in registers a document retriever rather than a source type.
        Assert.Contains(host.DocumentRetrievers, r => r is CustomTitleRetreiver);

        var exchange = AssertSourceType<ExchangeCalendarTimeline, ExchangeCalendarDayViewLoader, ExchangeCalendarActivityFetcher, AddExchangeCalendarSourceTimelineViewModel>(
            host, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
        // The Exchange timeline's entity factory creates SingleGroupActivity for activities.
        Assert.IsType<SingleGroupActivity>(host.Services.GetRequiredService<ITimelineEntityFactory>().Create<Activity>(exchange));
        AssertSourceType<GoogleCalendarTimeline, GoogleCalendarDayViewLoader, GoogleCalendarActivityFetcher, AddGoogleCalendarTimelineViewModel>(
            host, GoogleCalendarPlugin.SourceTypeName);
        AssertSourceType<OutlookCalendarTimeline, OutlookCalendarDayViewLoader, OutlookCalendarActivityFetcher, AddOutlookCalendarSourceTimelineViewModel>(
            host, OutlookCalendarPlugin.SourceTypeName);
    }

    /// <summary>The source type and its timeline type are registered, and the host finds the timeline factory, loader, fetcher and wizard page by the source type's name.</summary>
    private static TTimeline AssertSourceType<TTimeline, TLoader, TFetcher, TWizard>(PluginHost host, string sourceTypeName)
    {
        // Source types are matched by Name and timeline types by TypeName, and both must equal the
        // same string.
        Assert.Contains(host.Registry.SourceTypes, s => s.Name == sourceTypeName);
        Assert.Contains(host.Registry.TimelineTypes, t => t.TypeName == sourceTypeName);
        Assert.IsType<TLoader>(host.Registry.GetDayViewLoader(sourceTypeName));
        Assert.IsType<TFetcher>(host.Registry.GetActivityFetcher(sourceTypeName));
        // The registry holds a factory, so it is invoked here to check the type of the page it
        // builds.
        Assert.IsType<TWizard>(host.Registry.GetAddTimelineViewModelFactory(sourceTypeName)());
        // A timeline created by name through the container must come back as the plug-in's own
        // timeline type.
        return Assert.IsType<TTimeline>(host.Services.GetRequiredService<ITimelineFactory>().Create(sourceTypeName, ""));
    }
}
