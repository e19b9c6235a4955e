namespace ManicTime.Office365Calendar.Models;

public static class CalendarItemService
{
    /// <summary>The item's start and end in the time zone, clipped to the range; null when the item lies outside it.</summary>
    public static CalendarItemTimes GetTimes(CalendarItem calendarItem, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = TimeZoneInfo.ConvertTimeFromUtc(calendarItem.Start.ToUtc(), timeZone);
        var end = TimeZoneInfo.ConvertTimeFromUtc(calendarItem.End.ToUtc(), timeZone);
        if (end <= from || start >= to)
            return null;

        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }
}

public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);
