/*
 * Drives the Exchange calendar timeline against the shared calendar server, which the collection
 * attribute starts once for all these tests. Timeline builds a timeline through the host's factory
 * and fills in its token fields. Each test passes it to the host's day view, report or importer
 * for the days around 1 December 2026 and compares the activities as text from
 * CalendarServerFixture.Describe. The importer tests also cover a timeline with no access token,
 * whose password and mailbox address sit in its properties.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar.Models;
using Microsoft.Extensions.DependencyInjection;
using static Tests.CalendarServerFixture;

namespace Tests;

[Collection(CalendarServerCollection.Name)]
public class ExchangeCalendarTests
{
    /// <summary>
    /// The token is valid until 2100, well past every test date. An empty token cache and the given
    /// calendar names finish the setup.
    /// </summary>
    private static ExchangeCalendarTimeline Timeline(PluginHost host, string accessToken, params string[] selectedCalendars)
    {
        var timeline = (ExchangeCalendarTimeline)host.Services.GetRequiredService<ITimelineFactory>().Create("ExchangeCalendar", "");
        timeline.AccessToken = accessToken;
        timeline.ValidUntilUtc = "2100-01-01T00:00:00Z";
        timeline.SerializedTokenCache = Array.Empty<int>();
        timeline.SelectedCalendars = selectedCalendars;
        return timeline;
    }

    /// <summary>
    /// The descriptions are sorted as text so the expected list does not depend on the order the
    /// server sends events. "30 22:00…" sorts after every "01 …" entry.
    /// </summary>
    private static string[] DescribeSorted(IEnumerable<Activity> activities) => Describe(activities).Order().ToArray();

    [Fact]
    public void Day_view_shows_every_event_of_the_selected_calendars_and_ends_in_an_error_for_a_refused_token()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();

        var activities = host.LoadDayView(Timeline(host, CalendarServerFixture.AccessToken, "work"), December1, December2);

        // In the day view each activity's own name is empty (hence the double space) and the event
        // title is its group. Offsite starts 30 November 22:00 and still shows because it runs
        // into 1 December.
        Assert.Equal(new[]
        {
            "01 00:00-02 00:00  [Conference]", "01 09:00-01 10:00  [Planning]", "01 11:00-01 11:30  [Vendor call]",
            "01 14:00-01 14:30  [Team sync]", "30 22:00-01 02:00  [Offsite]"
        }, DescribeSorted(activities));
        // The group's JsonValue carries event details such as the location.
        Assert.Contains("\"location\":\"Room 1\"", activities.Single(a => a.Group.DisplayName == "Planning").Group.JsonValue);

        // ThrowsAny also accepts a subclass of HttpRequestException.
        Assert.ThrowsAny<HttpRequestException>(() => host.LoadDayView(Timeline(host, "refused-token", "work"), December1, December2));
    }

    [Fact]
    public void Report_keeps_the_meetings_the_user_attends_latest_first()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();

        var activities = host.Report(Timeline(host, CalendarServerFixture.AccessToken, "work"), DateOnly.FromDateTime(December1), DateOnly.FromDateTime(December2));

        // Latest first: Review on 2 December leads. Vendor call and Team sync, present in the day
        // view, are left out here.
        Assert.Equal(new[]
        {
            "02 10:00-02 11:00  [Review]", "01 00:00-02 00:00  [Conference]", "01 09:00-01 10:00  [Planning]", "30 22:00-01 02:00  [Offsite]"
        }, Describe(activities));
    }

    [Fact]
    public void Report_rules_unanswered_meetings_only_ahead_and_the_all_day_switches()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();
        var timeline = Timeline(host, CalendarServerFixture.AccessToken, "work");
        // 2 January 2030 lies well ahead, where the unanswered meeting is kept.
        var future = DateOnly.FromDateTime(new DateTime(2030, 1, 2));

        Assert.Equal(new[] { "02 09:00-02 10:00  [Future unanswered]" }, Describe(host.Report(timeline, future, future)));

        var december1 = DateOnly.FromDateTime(December1);
        // With only INCLUDE_ALLEVENTS set, the all-day Conference is missing from the 1 December
        // report.
        timeline.Properties[AddExchangeCalendarSourceTimelineViewModel.INCLUDE_ALLEVENTS] = true;
        Assert.Equal(new[] { "01 09:00-01 10:00  [Planning]", "30 22:00-01 02:00  [Offsite]" }, Describe(host.Report(timeline, december1, december1)));

        var withAllDay = new[] { "01 00:00-02 00:00  [Conference]", "01 09:00-01 10:00  [Planning]", "30 22:00-01 02:00  [Offsite]" };
        // Setting INCLUDE_ALLDAYEVENTS brings Conference back. Removing INCLUDE_ALLEVENTS
        // afterwards leaves the same three entries.
        timeline.Properties[AddExchangeCalendarSourceTimelineViewModel.INCLUDE_ALLDAYEVENTS] = true;
        Assert.Equal(withAllDay, Describe(host.Report(timeline, december1, december1)));
        timeline.Properties.Remove(AddExchangeCalendarSourceTimelineViewModel.INCLUDE_ALLEVENTS);
        Assert.Equal(withAllDay, Describe(host.Report(timeline, december1, december1)));
    }

    [Fact]
    public void Importer_reads_a_legacy_timeline_through_exchange_web_services()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();
        // No access token and no calendars: the password and the ExchangeWebUrl property, which
        // holds a mailbox address, are the credentials.
        var timeline = Timeline(host, null);
        timeline.Properties["ManicTime:Timeline:TimelinePassword"] = "sample-password";
        timeline.Properties["ManicTime:Timeline:ExchangeWebUrl"] = "user@example.com";

        // The importer puts the location and tags into the name and uses the group "Calendar".
        // Offsite is clipped from 30 November 22:00 to start at 01 00:00.
        Assert.Equal(new[]
        {
            "01 00:00-01 02:00 Offsite (location: Lodge) [Calendar]", "01 00:00-02 00:00 Conference [Calendar]",
            "01 09:00-01 10:00 Planning (location: Room 1) (tags: Project) [Calendar]", "01 11:00-01 11:30 Vendor call [Calendar]",
            "01 14:00-01 14:30 Team sync (location: Room 2) [Calendar]"
        }, DescribeSorted(host.ImportExchangeCalendar(timeline, December1, December2)));
    }

    [Fact]
    public void Importer_reads_an_office365_timeline_in_groups_of_its_calendars()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();

        // Each selected calendar becomes its own group, so Dentist from "personal" lands in
        // Personal.
        var activities = host.ImportExchangeCalendar(Timeline(host, CalendarServerFixture.AccessToken, "work", "personal"), December1, December2);

        Assert.Equal(new[]
        {
            "01 00:00-01 02:00 Offsite (location: Lodge) [Work]", "01 00:00-02 00:00 Conference [Work]",
            "01 09:00-01 10:00 Planning (location: Room 1) (tags: Project) [Work]", "01 11:00-01 11:30 Vendor call [Work]",
            "01 14:00-01 14:30 Team sync (location: Room 2) [Work]", "01 16:00-01 17:00 Dentist [Personal]"
        }, DescribeSorted(activities));
        // With no calendars selected, every activity falls into the single group "Calendar".
        Assert.All(host.ImportExchangeCalendar(Timeline(host, CalendarServerFixture.AccessToken), December1, December2), a => Assert.Equal("Calendar", a.Group.DisplayName));
    }

    [Fact]
    public void Importer_refuses_a_timeline_without_credentials_or_with_wrong_ones_and_clips_items_to_the_range()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();
        var timeline = Timeline(host, null);

        // The message is compared word for word, so rewording it breaks this assertion.
        Assert.Equal("Cant get user credentials!", Assert.Throws<Exception>(() => host.ImportExchangeCalendar(timeline, December1, December2)).Message);

        timeline.Properties["ManicTime:Timeline:TimelinePassword"] = "sample-password";
        // A mailbox address the server does not accept makes the import fail with some exception.
        timeline.Properties["ManicTime:Timeline:ExchangeWebUrl"] = "someone@example.com";
        Assert.ThrowsAny<Exception>(() => host.ImportExchangeCalendar(timeline, December1, December2));

        var item = new CalendarItem
        {
            Start = new DateTimeTimeZone { DateTime = new DateTime(2026, 12, 1, 23, 0, 0), TimeZone = "UTC" },
            End = new DateTimeTimeZone { DateTime = new DateTime(2026, 12, 2, 1, 0, 0), TimeZone = "UTC" }
        };
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
        // 1 December 23:00 to 2 December 01:00 UTC is 2 December 00:00 to 02:00 in Berlin (UTC+1
        // in December), wholly inside 2 to 3 December.
        Assert.Equal(new CalendarItemTimes(new DateTime(2026, 12, 2, 0, 0, 0), new DateTime(2026, 12, 2, 2, 0, 0)),
            CalendarItemService.GetTimes(item, berlin, December2, new DateTime(2026, 12, 3)));
        // In Berlin time the item starts on 2 December 00:00, after a range ending 1 December
        // 23:00, so GetTimes gives null.
        Assert.Null(CalendarItemService.GetTimes(item, berlin, December1, new DateTime(2026, 12, 1, 23, 0, 0)));
    }
}
