/*
 * Produces calendar activities for a timeline one day at a time, walking backwards from endDate to
 * startDate. For each day it asks OutlookCalendarImporter for events between that day's shifted
 * start and end. It passes factories that create groups and activities bound to the timeline. Each
 * day's events are yielded newest first. Because the method is an iterator, the settings are not
 * read and the cast does not run until enumeration begins.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // This runs once per enumeration, so every day in the range uses the same day-start
            // shift.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // The dates are whole day numbers, and a startDate greater than endDate yields
            // nothing. For example, startDate 10 and endDate 12 visits days 12, 11 and 10, in that
            // order.
            for (var date = endDate; date >= startDate; date--)
            {
                // A timeline of another type throws InvalidCastException here, during the first
                // MoveNext rather than at the call.
                var olCalTimeline = (OutlookCalendarTimeline)timeline;

                var activities = OutlookCalendarImporter.GetEvents(
                    olCalTimeline.OutlookCalendars,
                    olCalTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(olCalTimeline),
                    () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(olCalTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift),
                    dayStartShift);

                // The descending sort within each day matches the descending day loop, so later
                // events reach the caller first.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
