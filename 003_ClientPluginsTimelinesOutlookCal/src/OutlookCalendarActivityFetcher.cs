using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.Time;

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
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            for (var date = endDate; date >= startDate; date--)
            {
                var olCalTimeline = (OutlookCalendarTimeline)timeline;

                var activities = OutlookCalendarImporter.GetEvents(
                    olCalTimeline.OutlookCalendars,
                    olCalTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Groups.Group>(olCalTimeline),
                    () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Activities.Activity>(olCalTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift),
                    dayStartShift);

                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
