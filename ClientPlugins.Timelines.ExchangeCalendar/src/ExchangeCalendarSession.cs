/*
 * A session first copies the timeline's stored token into the shared credentials. It then waits on
 * the async query of the selected calendars for the range, and flattens the items of all of them
 * into ExchangeCalendarEvent objects with UTC bounds. OutlookToMt writes one event's details as
 * camel-cased JSON. The session holds nothing to release.
 */
using System.Text.Json;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// One load of an Office 365 calendar timeline: signs in with the token stored on the timeline
    /// and reads the events of the timeline's selected calendars.
    /// </summary>
    public sealed class ExchangeCalendarSession : IDisposable
    {
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;

        public ExchangeCalendarSession(Office365Credentials credentials, Office365CalendarService office365CalendarService)
        {
            this.credentials = credentials;
            this.office365CalendarService = office365CalendarService;
        }

        public IEnumerable<ExchangeCalendarEvent> LoadEvents(ExchangeCalendarTimeline timeline, Range<DateTimeOffset> range)
        {
            // A timeline without a stored token leaves the credentials that are already set in
            // use.
            if (timeline.AccessToken != null)
                credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

            // The range is passed as UTC clock times, and Result blocks the calling thread until
            // every calendar and its items are read. ToUtc converts each clock time from its named
            // time zone, so 09:00 in "W. Europe Standard Time" in winter becomes 08:00 UTC, and
            // the DateTimeOffset gets offset zero. The final ToArray fetches once, instead of on
            // each enumeration.
            return office365CalendarService.GetSelectedCalendarsWithItems(range.Start.UtcDateTime, range.End.UtcDateTime, timeline)
                .ToArrayAsync().Result
                .SelectMany(calendar => calendar.Items)
                .Select(item => new ExchangeCalendarEvent(item, new DateTimeOffset(item.Start.ToUtc()), new DateTimeOffset(item.End.ToUtc())))
                .ToArray();
        }

        /// <summary>
        /// Nothing to release; the credentials and service are shared and not owned by the session.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>A calendar event as loaded, with its start and end in UTC.</summary>
    public class ExchangeCalendarEvent
    {
        /// <summary>
        /// The times are nullable, although LoadEvents always passes values.
        /// </summary>
        public ExchangeCalendarEvent(CalendarItem outlook, DateTimeOffset? fetchedUtcStartTime, DateTimeOffset? fetchedUtcEndTime)
        {
            Outlook = outlook;
            FetchedUtcStartTime = fetchedUtcStartTime;
            FetchedUtcEndTime = fetchedUtcEndTime;
        }

        public CalendarItem Outlook { get; }
        public DateTimeOffset? FetchedUtcStartTime { get; }
        public DateTimeOffset? FetchedUtcEndTime { get; }
        /// <summary>
        /// EndTime returns the same value as FetchedUtcEndTime.
        /// </summary>
        public DateTimeOffset? EndTime => FetchedUtcEndTime;
        public bool HasAllDayEvents => Outlook.IsAllDay;
    }

    /// <summary>Turns a calendar event into the details that a group keeps as its JSON value.</summary>
    public class OutlookToMt
    {
        private readonly CalendarItem outlook;

        /// <summary>
        /// The session argument is not kept.
        /// </summary>
        public OutlookToMt(CalendarItem outlook, ExchangeCalendarSession session)
        {
            this.outlook = outlook;
        }

        public string GetIJson()
        {
            // JsonSerializerOptions.Web gives camelCase names such as "id" and "isAllDay". Start
            // and End are written in UTC, and location and response are null when the event has
            // none.
            return JsonSerializer.Serialize(new
            {
                outlook.Id,
                outlook.Subject,
                Start = outlook.Start.ToUtc(),
                End = outlook.End.ToUtc(),
                outlook.IsAllDay,
                Location = outlook.Location?.DisplayName,
                outlook.Categories,
                outlook.IsOrganizer,
                Response = outlook.ResponseStatus?.Response
            }, JsonSerializerOptions.Web);
        }
    }
}
