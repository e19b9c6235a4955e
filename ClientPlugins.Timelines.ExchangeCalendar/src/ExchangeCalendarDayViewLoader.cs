/*
 * Loads calendar events for a day view on a worker thread and reports per-timeline results through
 * a callback. BeginLoad returns at once, and the queued work opens a separate application session
 * for each timeline. It loads events between the requested local times and turns each event into a
 * saved group and a saved activity linked to it. Timelines with no events keep a null result. Any
 * exception abandons the whole batch: every timeline is reported as null together with the
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalendarService = office365CalenderService;
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // Every timeline starts with a null result, so the callback receives one key
                    // per timeline even when some have no events.
                    var timelineResults = timelinesWithTimestamps.Keys.ToDictionary(timeline => timeline, timeline => (DayViewLoadResult)null);


                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // The session is disposed at the end of each loop pass, so each timeline
                        // gets its own.
                        using var appSession = GetApplicationSession();
                        
                       

                        // The local DateTime values convert implicitly to DateTimeOffset. For
                        // Local or Unspecified kinds, the machine's local offset is applied.
                        var timecellsRange = new Range<DateTimeOffset>(fromLocalTime, toLocalTime);
                        var calEvents = LoadExchangeCalendarEvents(appSession, timeline, timecellsRange);
                        if (calEvents.Any())
                        {
                            var activities = new List<Activity>();
                            foreach (var ocEvent in calEvents)
                            {
                            Group group = timelineEntityFactory.Create<Group>(timeline);
                            Activity activity = timelineEntityFactory.Create<Activity>(timeline);
                            group.Caption = ocEvent.Outlook.Subject;
                            activity.SetGuid();
                            // Unlike the activity fetcher, times here come straight from the
                            // fetched values with no fallback, and both the group and the activity
                            // are saved.
                            activity.SetTimeRange(ocEvent.FetchedUtcStartTime, ocEvent.FetchedUtcEndTime);
                            OutlookToMt outToMt = new OutlookToMt(ocEvent.Outlook, appSession);
                            group.SetJsonValue(outToMt.GetIJson());
                            group.Save();
                            activity.CascadeDefaultGroups(new [] { group.Guid });
                            activity.Save();
                            activities.Add(activity);
                            }
                            // Each result carries the activities and an empty folder array.
                            timelineResults[timeline] = new DayViewLoadResult(activities.ToArray(), new Folder[0], null);
                        }
                    }
                    onLoadComplete(timelineResults, null);
                }
                catch (Exception e)
                {
                    // Any partial results are discarded, and a fresh all-null map is passed along
                    // with the exception.
                    var loadResult = timelinesWithTimestamps.Keys.ToDictionary(timeline => timeline, timeline => (DayViewLoadResult)null);
                    onLoadComplete(loadResult, e);
                }
            });
        }
    }
}
