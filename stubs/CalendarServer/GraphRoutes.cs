// Part of the calendar server stand-in (for the remote calendar services the plug-ins call); see CalendarServer.cs.
namespace CalendarServer;

/// <summary>The Microsoft Graph routes that the Office 365 calendar client calls, under /v1.0.</summary>
public static class GraphRoutes
{
    /// <summary>Small, so that a client must follow the next links.</summary>
    private const int PageSize = 3;

    public static void Map(WebApplication app, CalendarData data)
    {
        var graph = app.MapGroup("/v1.0").AddEndpointFilter(async (context, next) =>
            CalendarServerApp.HasToken(context.HttpContext.Request, data) ? await next(context) : Results.Unauthorized());

        graph.MapGet("/me/calendars", () => Results.Json(new
        {
            value = data.Calendars.Select(c => new { id = c.Id, name = c.Name, hexColor = c.Color ?? "", isDefaultCalendar = c.IsDefault })
        }));

        graph.MapGet("/me/calendars/{id}/calendarView", (HttpRequest request, string id, DateTimeOffset startDateTime, DateTimeOffset endDateTime, int? skip) =>
        {
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == id);
            if (calendar == null)
                return Results.NotFound();

            var events = CalendarServerApp.EventsIn(calendar, startDateTime, endDateTime).ToArray();
            var offset = skip ?? 0;
            // Times are always in UTC, and pages always hold three events. This stub ignores the
            // Prefer headers outlook.timezone and odata.maxpagesize, which Graph honors.
            var page = new Dictionary<string, object>
            {
                ["value"] = events.Skip(offset).Take(PageSize).Select(e => new
                {
                    id = e.Id,
                    subject = e.Subject,
                    start = new { dateTime = e.Start.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" },
                    end = new { dateTime = e.End.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" },
                    isAllDay = e.IsAllDay,
                    location = new { displayName = e.Location ?? "" },
                    categories = e.Categories ?? Array.Empty<string>(),
                    isOrganizer = e.IsOrganizer,
                    responseStatus = new { response = e.Response ?? "none" }
                })
            };
            if (offset + PageSize < events.Length)
                page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}?startDateTime={Uri.EscapeDataString(startDateTime.ToString("o"))}" +
                                          $"&endDateTime={Uri.EscapeDataString(endDateTime.ToString("o"))}&skip={offset + PageSize}";
            return Results.Json(page);
        });

        graph.MapGet("/me/mailboxSettings/timeZone", () => Results.Json(new { value = data.TimeZone }));
    }
}
