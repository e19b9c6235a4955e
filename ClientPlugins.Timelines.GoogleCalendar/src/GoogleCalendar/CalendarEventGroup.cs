using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

public static class Constants
{
    /// <summary>Stands between the group's id and the event's id in an activity's source id.</summary>
    public const string ActivityPrefix = "/";
}

/// <summary>A calendar's events: the calendar's id, title and color, and its events.</summary>
public class CalendarEventGroup
{
    public CalendarEventGroup(string id, string title, int color, CalendarEvent[] calendarEvents)
    {
        Id = id;
        Title = title;
        Color = color;
        CalendarEvents = calendarEvents;
    }

    public string Id { get; }
    public string Title { get; }
    public int Color { get; }
    public CalendarEvent[] CalendarEvents { get; }
}

public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Description { get; set; }
    public string Location { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }

    /// <summary>An all-day event (one with dates only) starts and ends at midnight, local time.</summary>
    public static CalendarEvent FromEvent(Event calendarEvent)
    {
        var isAllDay = calendarEvent.Start.DateTime == null;
        return new CalendarEvent
        {
            Id = calendarEvent.Id,
            Summary = calendarEvent.Summary,
            Description = calendarEvent.Description,
            Location = calendarEvent.Location,
            IsAllDay = isAllDay,
            StartTime = isAllDay ? DateTime.Parse(calendarEvent.Start.Date) : calendarEvent.Start.DateTime.Value,
            EndTime = isAllDay ? DateTime.Parse(calendarEvent.End.Date) : calendarEvent.End.DateTime.Value
        };
    }
}
