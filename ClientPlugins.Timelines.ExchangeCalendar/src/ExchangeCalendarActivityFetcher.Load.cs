/*
 * Builds a new ExchangeCalendarSession from the fetcher's credentials and calendar service, and
 * loads a timeline's events for a range through it; a timeline that is not an
 * ExchangeCalendarTimeline makes the cast throw.
 */
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarActivityFetcher
    {
        private ExchangeCalendarSession GetApplicationSession()
        {
            return new ExchangeCalendarSession(credentials, office365CalendarService);
        }

        private IEnumerable<ExchangeCalendarEvent> LoadExchangeCalendarEvents(ExchangeCalendarSession session, Timeline timeline, Range<DateTimeOffset> range)
        {
            return session.LoadEvents((ExchangeCalendarTimeline)timeline, range);
        }
    }
}
