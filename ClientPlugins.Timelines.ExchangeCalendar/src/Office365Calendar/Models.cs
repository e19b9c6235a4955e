using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

/// <summary>A calendar of the account, as the Graph API gives it.</summary>
public class Office365Calendar
{
    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>The calendar's color as "#rrggbb", empty when the user chose none.</summary>
    [JsonPropertyName("hexColor")]
    public string Color { get; set; }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

public class CalendarWithItems
{
    public CalendarWithItems(Office365Calendar calendar, CalendarItem[] items)
    {
        Calendar = calendar;
        Items = items;
    }

    public Office365Calendar Calendar { get; }
    public CalendarItem[] Items { get; }
}

/// <summary>An event of a calendar, as the Graph API gives it.</summary>
public class CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
    public bool IsAllDay { get; set; }
    public Location Location { get; set; }
    public List<string> Categories { get; set; }
    public bool? IsOrganizer { get; set; }
    public ResponseStatus ResponseStatus { get; set; }
}

/// <summary>A clock time in the named (Windows) time zone.</summary>
public class DateTimeTimeZone
{
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }

    public DateTime ToUtc() => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(DateTime, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(TimeZone));
}

public class Location
{
    public string DisplayName { get; set; }
}

public class ResponseStatus
{
    /// <summary>"none", "organizer", "tentativelyAccepted", "accepted", "declined" or "notResponded".</summary>
    public string Response { get; set; }
}

/// <summary>The mailbox's time zone (a Windows time zone id).</summary>
public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}
