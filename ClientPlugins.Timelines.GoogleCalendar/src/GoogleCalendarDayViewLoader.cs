/*
 * Loads Google Calendar events for a day view off the calling thread and reports them through a
 * callback, one timeline at a time. Each timeline gets its own onLoadComplete call carrying a
 * one-entry dictionary, so the callback can run several times per BeginLoad, and it runs on the
 * worker rather than on the caller's thread. Failures go through the same callback as a null
 * result paired with the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns as soon as the work is queued; all fetching and every callback
            // happen inside this work item.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // The per-timeline try lets one failing calendar report its error while
                        // the loop moves on to the next timeline.
                        try
                        {
                            // On success the result holds the importer's events for the whole
                            // from/to range, an empty folder array, and a null exception.
                            onLoadComplete(new[] {timeline}.ToDictionary(a => a, a => 
                            {
                                var googleEvents = _googleCalendarImporter.GetEvents(
                                    ((GoogleCalendarTimeline) timeline).TimelineKey,
                                    () => _timelineEntityFactory.Create<Group>(timeline),
                                    () => _timelineEntityFactory.Create<Activity>(timeline),
                                    ((GoogleCalendarTimeline) timeline).CalendarsToShow,
                                    fromLocalTime,
                                    toLocalTime);

                                return new DayViewLoadResult(googleEvents, new Folder[0], null);
                            }), null);
                        }
                        catch (Exception e)
                        {
                            // The error result maps the timeline to null and passes the exception,
                            // so the callback must check the exception before using the value.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // This catches anything that escapes the loop and reports every requested
                    // timeline as failed, including timelines the loop may already have reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
