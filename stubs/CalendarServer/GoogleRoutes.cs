// Part of the calendar server stand-in (for the remote calendar services the plug-ins call); see CalendarServer.cs.
namespace CalendarServer;

/// <summary>The Google Calendar API routes that the Google calendar client calls, under /calendar/v3.</summary>
public static class GoogleRoutes
{
    public static void Map(WebApplication app, CalendarData data)
    {
        var google = app.MapGroup("/calendar/v3").AddEndpointFilter(async (context, next) =>
            CalendarServerApp.HasToken(context.HttpContext.Request, data) ? await next(context) : Results.Unauthorized());

        // Each calendar's color is the calendar color of its own id: its position in the data file, from 1.
        google.MapGet("/users/me/calendarList", () => Results.Json(new
        {
            kind = "calendar#calendarList",
            items = data.Calendars.Select((c, index) => new { kind = "calendar#calendarListEntry", id = c.Id, summary = c.Name, colorId = (index + 1).ToString(), backgroundColor = c.Color })
        }));

        google.MapGet("/colors", () => Results.Json(new
        {
            kind = "calendar#colors",
            calendar = data.Calendars.Select((c, index) => (index, c.Color)).ToDictionary(c => (c.index + 1).ToString(), c => new { background = c.Color, foreground = "#000000" }),
            @event = new Dictionary<string, object>()
        }));

        google.MapGet("/calendars/{calendarId}/events", (string calendarId, DateTimeOffset timeMin, DateTimeOffset timeMax) =>
        {
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == calendarId);
            if (calendar == null)
                return Results.NotFound();

            return Results.Json(new
            {
                kind = "calendar#events",
                items = CalendarServerApp.EventsIn(calendar, timeMin, timeMax).Select(e => new
                {
                    kind = "calendar#event",
                    id = e.Id,
                    status = "confirmed",
                    summary = e.Subject,
                    description = e.Description,
                    location = e.Location,
                    start = e.IsAllDay ? (object)new { date = e.Start.ToString("yyyy-MM-dd") } : new { dateTime = e.Start.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ") },
                    end = e.IsAllDay ? (object)new { date = e.End.ToString("yyyy-MM-dd") } : new { dateTime = e.End.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ") }
                })
            });
        });
    }
}
