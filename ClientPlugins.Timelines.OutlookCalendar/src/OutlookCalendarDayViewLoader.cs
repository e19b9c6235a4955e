/*
 * Loads Outlook calendar events for the day view inside a queued work item and reports back
 * through onLoadComplete. Each timeline key is loaded and reported separately, and the callback
 * gets a single-entry dictionary per timeline. That entry holds either the loaded result with a
 * null exception, or a null result with the caught exception. If anything escapes the per-timeline
 * handling, the outer handler logs it and reports every key with a null result.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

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

        /// <summary>
        /// fromLocalTime and toLocalTime are passed straight to the importer as the range, while
        /// the day-start shift still comes from current settings.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // Catching per timeline lets the remaining timelines load after one fails.
                        try
                        {
                            var olCalTimeline = (OutlookCalendarTimeline)timeline;
                            // The settings snapshot is taken again for each timeline. The result
                            // carries the imported events, an empty folder array and null for its
                            // third argument.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                                _ => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                    olCalTimeline.OutlookCalendars, olCalTimeline.UseCategories,
                                    () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(olCalTimeline),
                                    () => _timelineEntityFactory.Create<Activity>(olCalTimeline), fromLocalTime,
                                    toLocalTime, _globalAppSettings.GetSnapshot().GetDayStartShift()), new Folder[] { },
                                    null)), null);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(a => a,
                                    _ => (DayViewLoadResult)null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // This reports all keys with null, which can include timelines already passed
                    // to the callback in the loop.
                    ApplicationLog.WriteError(exception);
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(a => a,
                            _ => (DayViewLoadResult)null), exception);
                }
            });
        }
    }
}
