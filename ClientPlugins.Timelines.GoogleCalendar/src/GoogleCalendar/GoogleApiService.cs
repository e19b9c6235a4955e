/*
 * Wraps the list, colors and events requests of the Google Calendar client. GetCalendarEventsAsync
 * lists the account's calendars and keeps only those whose ids were asked for. For each one, it
 * reads every page of events in the range, then takes the color from the color table, or else from
 * the calendar's own background, and stores it as an RGB integer.
 */
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>The Google Calendar API calls of the plug-in.</summary>
public static class GoogleApiService
{
    public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
    {
        return service.CalendarList.List().ExecuteAsync();
    }

    /// <summary>The calendar colors, by color id.</summary>
    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
    {
        return (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;
    }

    /// <summary>The events of each of the calendars in the range, recurring events expanded, one group a calendar.</summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to, string[] calendarIds,
        IDictionary<string, ColorDefinition> colors)
    {
        var calendars = (await GetCalendarListAsync(service).ConfigureAwait(false)).Items ?? new List<CalendarListEntry>();
        var groups = new List<CalendarEventGroup>();
        // A null calendarIds makes the comparison false for every calendar, so the result is
        // empty.
        foreach (var calendar in calendars.Where(c => calendarIds?.Contains(c.Id) == true))
        {
            var events = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = service.Events.List(calendar.Id);
                request.TimeMin = from;
                request.TimeMax = to;
                request.SingleEvents = true;
                request.PageToken = pageToken;
                // Each page is its own request, and the loop ends when the page returns no
                // NextPageToken.
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                // A page without items adds nothing instead of failing.
                events.AddRange((page.Items ?? new List<Event>()).Select(CalendarEvent.FromEvent));
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            // The ColorId is looked up in the color table and its Background is used; when there
            // is no table, no id or no match, the calendar's BackgroundColor is used.
            var color = colors != null && calendar.ColorId != null && colors.TryGetValue(calendar.ColorId, out var definition) ? definition.Background : calendar.BackgroundColor;
            // A calendar left with no color at all gets 0.
            groups.Add(new CalendarEventGroup(calendar.Id, calendar.Summary, color == null ? 0 : ColorHelper.ToRgb(color), events.ToArray()));
        }

        return groups.ToArray();
    }
}
