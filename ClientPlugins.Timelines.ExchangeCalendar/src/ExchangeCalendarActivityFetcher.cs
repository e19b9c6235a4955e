/*
 * Turns calendar events into timeline activities for a requested range of days. Enumerate reads
 * the timeline's day-start shift and include flags, opens an application session, and loads events
 * covering the full timecell range. It then filters the events and lazily yields one activity per
 * remaining event, each linked to a newly saved group that carries the event subject and JSON
 * built from the event. Because the method is an iterator, nothing runs until enumeration begins,
 * and the session stays open until the caller finishes or disposes the enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarActivityFetcher: IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalendarService = office365CalenderService;
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {

            var sourceTimelineProps = new SourceTimelineProps(timeline);
        
            Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(timeline);

            var dayStart = sourceTimelineProps.DayStartShiftProp();
            var allEventsProp = sourceTimelineProps.BooleanProp(AddExchangeCalendarSourceTimelineViewModel.INCLUDE_ALLEVENTS).Value;
            var allDayEventsProp = sourceTimelineProps.BooleanProp(AddExchangeCalendarSourceTimelineViewModel.INCLUDE_ALLDAYEVENTS).Value;

            // start and end are the shifted bounds of the requested range. They are used to drop
            // events that ended earlier, and as fallback times for events missing a fetched start
            // or end.
            var start = dayStart.NextStart(startDate);
            var end = dayStart.NextEnd(endDate);

            using var appSession = GetApplicationSession();

            var calEvents = LoadExchangeCalendarEvents(appSession, timeline, ExchangeCalendarHelper.GetFullTimecellRange(dayStart, startDate, endDate));
            
            // All-day events are removed only when all events are wanted but all-day ones are
            // excluded. Every other combination of the two flags leaves the loaded set unchanged.
            if (allEventsProp && !allDayEventsProp)
                calEvents = calEvents.Where(c => !c.HasAllDayEvents);
            
            calEvents = calEvents.OrderByDescending(a => a.EndTime);
           
            foreach (var o365Event in calEvents)
            {
                // Events with no fetched end, or ending before the shifted start, are skipped.
                if (o365Event.FetchedUtcEndTime == null || o365Event.FetchedUtcEndTime < start) continue;
                
                // Only events organized by someone else pass. An unknown organizer flag is treated
                // the same as being the organizer.
                if (o365Event.Outlook.IsOrganizer == null || (bool) o365Event.Outlook.IsOrganizer) continue;
                
                // An unanswered invitation is kept only while it has not yet ended. Declined
                // invitations are always dropped.
                if(o365Event.Outlook.ResponseStatus.Response == "none" && o365Event.FetchedUtcEndTime <= DateTimeOffset.UtcNow) continue;
                if (o365Event.Outlook.ResponseStatus.Response == "declined") continue;

                Group group = createGroup();
                Activity activity = createActivity();
                group.Caption = o365Event.Outlook.Subject;
                activity.StartTime = o365Event.FetchedUtcStartTime ?? start;
                activity.EndTime = o365Event.FetchedUtcEndTime ?? end;
                OutlookToMt outToMt = new OutlookToMt(o365Event.Outlook, appSession);
                // The group is saved before the activity references its Guid. The activity itself
                // is yielded unsaved.
                group.SetJsonValue(outToMt.GetIJson());
                group.Save();
                activity.SetGuid();
                activity.CascadeDefaultGroups(new[] { group.Guid });
                yield return activity;
            }
        }
    }
}
