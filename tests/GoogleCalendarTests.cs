/*
 * Drives the Google calendar timeline against the shared calendar server. Timeline stores a token
 * response under the timeline's key in a FileDataStore in the plug-in's content folder, which is
 * where the timeline finds its finished sign-in. The tests then read events through the host's day
 * view and report, and directly through GoogleCalendarImporter, for the days around 1 December
 * 2026.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Example;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Microsoft.Extensions.DependencyInjection;
using static Tests.CalendarServerFixture;

namespace Tests;

[Collection(CalendarServerCollection.Name)]
public class GoogleCalendarTests
{
    /// <summary>A Google timeline whose key has a finished sign-in with the access token in the plug-in's data store.</summary>
    private static GoogleCalendarTimeline Timeline(TestHostDir dir, PluginHost host, string accessToken, params string[] calendarsToShow)
    {
        var timeline = (GoogleCalendarTimeline)host.Services.GetRequiredService<ITimelineFactory>().Create("GoogleCalendar", "");
        timeline.CalendarsToShow = calendarsToShow;
        // With true, FileDataStore treats the folder as a full path. The token is issued now and
        // valid for an hour, and Wait blocks until it is written, before the timeline is used.
        new FileDataStore(dir.ContentDir("ClientPlugins.Timelines.GoogleCalendar"), true)
            .StoreAsync(timeline.TimelineKey, new TokenResponse { AccessToken = accessToken, ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow })
            .Wait();
        return timeline;
    }

    [Fact]
    public void Day_view_shows_the_timed_events_of_the_calendars_to_show_and_ends_in_an_error_for_a_refused_token()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();

        var activities = host.LoadDayView(Timeline(dir, host, CalendarServerFixture.AccessToken, "work"), December1, December2);

        // The day view leaves out the all-day Conference, and Offsite starts at 01 00:00. Sorting
        // by start time keeps the check independent of the order the server returns events.
        Assert.Equal(new[]
        {
            "01 00:00-01 02:00 Offsite (Lodge) [Work]", "01 09:00-01 10:00 Planning (Room 1) [Work]", "01 11:00-01 11:30 Vendor call [Work]",
            "01 14:00-01 14:30 Team sync (Room 2) [Work]"
        }, Describe(activities.OrderBy(a => a.StartTime)));
        // A token the server refuses makes loading throw.
        Assert.ThrowsAny<Exception>(() => host.LoadDayView(Timeline(dir, host, "refused-token", "work"), December1, December2));
    }

    [Fact]
    public void Report_gives_the_events_day_by_day_latest_first()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();

        var activities = host.Report(Timeline(dir, host, CalendarServerFixture.AccessToken, "work"), DateOnly.FromDateTime(December1), DateOnly.FromDateTime(December2));

        // Unlike the Exchange report, this one keeps "Unanswered" and lists every timed event, day
        // by day, latest first.
        Assert.Equal(new[]
        {
            "02 13:00-02 14:00 Unanswered [Work]", "02 10:00-02 11:00 Review (Room 3) [Work]",
            "01 14:00-01 14:30 Team sync (Room 2) [Work]", "01 11:00-01 11:30 Vendor call [Work]", "01 09:00-01 10:00 Planning (Room 1) [Work]",
            "01 00:00-01 02:00 Offsite (Lodge) [Work]"
        }, Describe(activities));
    }

    [Fact]
    public void Importer_leaves_out_all_day_events_and_those_after_the_last_day_start_and_clips_those_that_cross_the_first()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();
        var timeline = Timeline(dir, host, CalendarServerFixture.AccessToken, "work", "personal");
        var entities = host.Services.GetRequiredService<ITimelineEntityFactory>();

        // GetEvents takes factories for new groups and activities. Its end, 2 December 12:00,
        // still leaves out Review at 10:00 because that starts after the last day's start.
        var activities = host.Services.GetRequiredService<GoogleCalendarImporter>().GetEvents(timeline.TimelineKey,
            () => entities.Create<Group>(timeline), () => entities.Create<Activity>(timeline), timeline.CalendarsToShow, December1, December2.AddHours(12));

        // Conference, an all-day event, is absent, and Dentist comes from the second calendar.
        Assert.Equal(new[]
        {
            "01 00:00-01 02:00 Offsite (Lodge) [Work]", "01 09:00-01 10:00 Planning (Room 1) [Work]", "01 11:00-01 11:30 Vendor call [Work]",
            "01 14:00-01 14:30 Team sync (Room 2) [Work]", "01 16:00-01 17:00 Dentist [Personal]"
        }, Describe(activities.OrderBy(a => a.StartTime)));
    }
}
