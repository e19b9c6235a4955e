/*
 * Turns Google Calendar events into timeline activities. GetEvents fetches event groups for a
 * timeline key, calendar ids and time range, and builds one group per event group through the
 * supplied factory. It then builds one activity for each timed event that overlaps the range. Each
 * activity is linked to its group and has its start and end clipped to the requested range. The
 * day start shift from the global app settings decides the range boundaries used in the overlap
 * test.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService googleCalendarService;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
    {
        // Result blocks until the asynchronous fetch finishes, so this method runs synchronously;
        // SelectMany flattens each group's activities into one array.
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result
            .SelectMany(eventGroup =>
            {
                var group = createGroup();
                group.DisplayName = eventGroup.Title;
                group.DisplayKey = group.DisplayName;
                group.SourceId = eventGroup.Id;
                group.Color = eventGroup.Color;
                // The settings snapshot is read once per event group and used for both boundaries
                // in the filter below.
                var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                // Keeps timed events that overlap the range: the event must end after the shifted
                // start of from and start before the shifted start of to, so an event ending
                // exactly at that start is dropped.
                return eventGroup.CalendarEvents
                    .Where(calendarEvent => !calendarEvent.IsAllDay
                        && DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime.DateTime) > from.AsStartDate(dayStartShift)
                        && DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime.DateTime) < to.AsStartDate(dayStartShift))
                    .Select(calendarEvent =>
                    {
                        var activity = createActivity();
                        // Joining the group id, the prefix and the event id keeps equal event ids
                        // from different groups distinct.
                        activity.SourceId = $"{group.GroupId}{Constants.ActivityPrefix}{calendarEvent.Id}";
                        // A location that is not null or empty is appended in parentheses, e.g.
                        // summary "Standup" and location "Room 2" give "Standup (Room 2)".
                        activity.DisplayName = $"{calendarEvent.Summary}{(string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" ({calendarEvent.Location})")}";
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);
                        activity.IsActive = calendarEvent.IsAllDay;
                        activity.Group = group;

                        // This is necessary so that the activity fits in the
                        // report boundaries. This mainly applies to activities
                        // spanning multiple days.
                        activity.StartTime = calendarEvent.IsAllDay ? from : (from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime);
                        // Example: an event from 22:00 to 02:00 the next day, with to at midnight,
                        // gets its end set to midnight.
                        activity.EndTime = calendarEvent.IsAllDay ? to : (to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime);

                        return activity;
                    });
            })
            .ToArray();
    }
}
