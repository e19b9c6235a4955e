using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var otherTimeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var olCalTimeline = (OutlookCalendarTimeline)otherTimeline;
                            onLoadComplete(new[] { otherTimeline }.ToDictionary(a => a,
                                _ => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                    olCalTimeline.OutlookCalendars, olCalTimeline.UseCategories,
                                    () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Groups.Group>(olCalTimeline),
                                    () => _timelineEntityFactory.Create<Activity>(olCalTimeline), fromLocalTime,
                                    toLocalTime, _globalAppSettings.GetSnapshot().GetDayStartShift()), new Folder[] { },
                                    null)), null);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);
                            onLoadComplete(
                                new[] { otherTimeline }.ToDictionary(a => a,
                                    _ => (DayViewLoadResult)null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(a => a,
                            _ => (DayViewLoadResult)null), exception);
                }
            });
        }
    }
}
