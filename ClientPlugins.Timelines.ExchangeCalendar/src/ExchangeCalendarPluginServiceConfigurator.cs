/*
 * Registers the calendar plugin's types with the dependency container so the host can resolve
 * them.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Each singleton gets one shared instance per container, so any state it holds is seen by
        // every consumer.
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<ManicTime.Office365Calendar.DataAccessApi>();

        // A fresh wizard view model is built on each resolution.
        services.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>();
    }
}
