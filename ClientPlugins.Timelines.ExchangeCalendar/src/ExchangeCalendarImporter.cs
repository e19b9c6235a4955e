/*
 * Turns calendar items for a date range into ManicTime activities, using one of two sources. The
 * public GetEvents reads the timeline's properties first. If it finds an encrypted password and an
 * Exchange web URL, it fetches items through the legacy Exchange service and converts them with
 * the CalendarItemType overload. Otherwise, if the timeline has an access token, it reads the
 * selected calendars and the mailbox time zone from the Office 365 service and converts them with
 * the CalendarWithItems overload. Both fetches ask for one extra day on each side, and both
 * converters filter items back to the requested from–to range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.ActivityFetchers;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// Legacy credentials win over an access token when both are present; with neither, the method
    /// throws.
    /// </summary>
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalenderService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        if (timeline.Properties.TryGetValue("ManicTime:Timeline:TimelinePassword", out var passwordEncrypted) &&
            timeline.Properties.TryGetValue("ManicTime:Timeline:ExchangeWebUrl", out var urlObj))
        {
            // The one-day widening is undone by the range checks in the CalendarItemType overload,
            // which drop items outside from–to.
            var events = ExchangeCalendarService.GetCalendarItems((string)urlObj, decryptPassword((string)passwordEncrypted), from.AddDays(-1), to.AddDays(1));

            return GetEvents(getNewActivity, getNewGroup, events.ToArray(), from, to, dayStartShift);
        }

        if (timeline.AccessToken != null)
        {
            // `.Result` blocks the calling thread until the async enumeration is fully read into
            // an array.
            var calendars = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline)
                .ToArrayAsync().Result;

            var timezone = office365CalenderService.GetTimezoneSetting(timeline).Result;

            // The last argument is true when the timeline has no selected calendars, which
            // switches every calendar to the default group data.
            return GetEvents(getNewActivity, getNewGroup, calendars, from, to, dayStartShift, timezone, timeline.SelectedCalendars.IsNullOrEmpty());
        }

        throw new Exception("Cant get user credentials!");
    }

    /// <summary>
    /// Builds one group per calendar and one activity per kept item, using the mailbox time zone to
    /// place timed items.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup, 
        CalendarWithItems[] calendars,
        DateTime from, 
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone timezone,
        bool noCalendarsSelected)
    {
        // FindSystemTimeZoneById throws if the mailbox's zone id is not known on this machine, so
        // no item is converted.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezone.TimeZone);

        var activities = new List<Activity>();

        foreach (var calendar in calendars)
        {
            // A new group object is created per calendar even in the default case, so several
            // groups can carry the same "Calendar" SourceId.
            var group = noCalendarsSelected ? getNewGroup().SetDefaultDataForAll() : getNewGroup().SetDataForCalendar(calendar.Calendar.Name, calendar.Calendar.Color);
            var items = calendar.Items;

            for (var index = 0; index < items.Length; index++)
            {
                var calendarItem = items[index];

                if (calendarItem.IsAllDay)
                {
                    // An all-day item is kept only when its start equals the shifted start of
                    // `from`, so a multi-day all-day event appears only on the day it begins.
                    if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                    {
                        continue;
                    }
                }

                // A null result skips a timed item; for an all-day item the result is unused
                // because its times come from from and to.
                var times = CalendarItemService.GetTimes(calendarItem, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                if (!calendarItem.IsAllDay)
                {
                    if (times == null)
                    {
                        continue;
                    }
                }

                var activity = getNewActivity();

                activity.SourceId = calendarItem.Id;
                // Example: subject "Standup", location "Room 1", categories Work and Daily give
                // "Standup (location: Room 1) (tags: Work, Daily)"; an empty location or empty
                // categories adds nothing.
                activity.DisplayName =
                    $"{calendarItem.Subject}{(!string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? $" (location: {calendarItem.Location.DisplayName})" : "")}" +
                    $"{(calendarItem.Categories != null && calendarItem.Categories.Count > 0 ? $" (tags: {string.Join(", ", calendarItem.Categories)})" : "")}";

                var details = calendarItem.Subject;

                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(details);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(details);

                activity.Group = group;

                // All-day items span the whole unshifted from–to range and are marked inactive.
                if (calendarItem.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.IsActive = false;
                    activity.EndTime = to;

                    activities.Add(activity);

                    continue;
                }

                activity.StartTime = times.StartTime;
                activity.EndTime = times.EndTime;

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }
        
    /// <summary>
    /// Shared defaults for the no-selection case; the same RGB value is the fallback colour for
    /// named calendars and the legacy group.
    /// </summary>
    private static Group SetDefaultDataForAll(this Group group)
    {
        group.DisplayName = "Calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(55, 205, 155);
        group.SourceId = "Calendar";

        return group;
    }
        
    private static Group SetDataForCalendar(this Group group, string name, string color)
    {
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;
        group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(55, 205, 155);
        // The calendar name doubles as SourceId, so two calendars with the same name share a
        // source id.
        group.SourceId = name;

        return group;
    }

    /// <summary>
    /// Legacy Exchange converter: every item goes into a single default "Calendar" group, and times
    /// are converted to local time.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity, 
        Func<Group> getNewGroup, 
        CalendarItemType[] eventSet,
        DateTime from, 
        DateTime to,
        TimeSpan dayStartShift)
    {
        var result = new List<Activity>();

        var group = getNewGroup();

        group.DisplayName = "Calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(55, 205, 155);
        group.SourceId = "Calendar";

        for (var index = 0; index < eventSet.Length; index++)
        {
            var calendarItem = eventSet[index];

            // An all-day item must start exactly at the shifted `from`; a timed item must overlap
            // from–to, so an 8:00–9:00 item with from at 9:00 is skipped.
            if (calendarItem.IsAllDayEvent)
            {
                if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
                {
                    continue;
                }
            }
            else if (calendarItem.End.ToLocalTime() <= from || calendarItem.Start.ToLocalTime() >= to)
            {
                continue;
            }

            var activity = getNewActivity();

            activity.SourceId = calendarItem.ItemId.Id;
            activity.DisplayName = $"{calendarItem.Subject}{(!string.IsNullOrEmpty(calendarItem.Location) ? $" (location: {calendarItem.Location})" : "")}" +
                                   $"{(calendarItem.Categories != null && calendarItem.Categories.Length > 0 ? $" (tags: {string.Join(", ", calendarItem.Categories)})" : "")}";

            var details = calendarItem.Subject;

            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(details);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(details);

            activity.Group = group;

            if (calendarItem.IsAllDayEvent)
            {
                // Like the Office 365 path, an all-day item becomes an inactive activity covering
                // the whole range.
                activity.StartTime = from;
                activity.IsActive = false;
                activity.EndTime = to;
            }
            else
            {
                // Timed items are clipped to the range: 8:00–10:00 with from 9:00 and to 17:00
                // becomes 9:00–10:00.
                activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
            }

            result.Add(activity);
        }

        return result.ToArray();
    }
}
