/*
 * Registers the plugin's services with the dependency injection container. The calendar service,
 * importer, fetcher and loader are singletons, and the add-timeline wizard view model is
 * transient.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Created here with the plugin's content directory, so every consumer shares this one
        // instance.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();

        // Transient, so each resolution yields a new view model.
        services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
    }
}
