/*
 * Gives a timeline read-only access to Google Calendar. Credentials are obtained per timeline key
 * and kept in a file store. They are wrapped in a CalendarService that is handed to the
 * GoogleApiService helpers for events, calendar lists and colors. Each public call authorizes and
 * builds a fresh service, while color definitions are fetched once and kept in CalendarColors for
 * later event requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Util.Store;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly Google.Apis.Util.Store.FileDataStore _datastore;
        private readonly string _clientSecret = Strings.Get(27117);
        private readonly string _clientId = Strings.Get(26710);
        private IDictionary<string, Google.Apis.Calendar.v3.Data.ColorDefinition> _calendarColors;
        public IDictionary<string, Google.Apis.Calendar.v3.Data.ColorDefinition> CalendarColors {
            get { return _calendarColors; }
            set { _calendarColors = value; }
        }

        public GoogleCalendarService(string keyPath)
        {
            // The second argument makes keyPath a full folder path, so tokens for every timeline
            // key share this one folder.
            _datastore = new FileDataStore(keyPath, true);
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                // The timeline key acts as the user key in the data store, so a stored token for
                // it is reused; a new authorization with the read-only calendar scope runs only
                // when none can be used.
                var credentials = await Google.Apis.Auth.OAuth2.GoogleWebAuthorizationBroker.AuthorizeAsync(
                    secrets,
                    new[] { CalendarService.Scope.CalendarReadonly },
                    timelineKey,
                    cancellationToken,
                    _datastore
                ).ConfigureAwait(false);
                return credentials;
            }
            catch (ArgumentException)
            {
                // Argument errors from the broker surface only as this localized message, and the
                // original exception is not kept.
                throw new Exception(Strings.Get(26894));
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors are loaded on the first event request only and reused afterwards, unless a
            // caller replaces CalendarColors.
            if (CalendarColors == null)
                await EnsureColorsLoaded(timelineKey);

            var calendarService = await GetApiService(timelineKey).ConfigureAwait(false);
            return await ManicTime.GoogleCalendar.GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var calendarService = await this.GetApiService(timelineKey).ConfigureAwait(false);
            var list = await ManicTime.GoogleCalendar.GoogleApiService.GetCalendarListAsync(calendarService);
            // Each calendar entry becomes one list item, in the order the API returned them.
            return list.Items.Select(this.CreateGoogleCalendarListItem).ToArray();
        }

        private async Task EnsureColorsLoaded(string timelineKey)
        {
            var calendarService = await this.GetApiService(timelineKey).ConfigureAwait(false);
            CalendarColors = await ManicTime.GoogleCalendar.GoogleApiService.GetColorsAsync(calendarService);
        }

        private System.Windows.Media.Color GetColor(int colorArgb)
        {
            // For example, 0xFF336699 gives A 255, R 0x33, G 0x66 and B 0x99, which are copied one
            // to one into the WPF color.
            var col = System.Drawing.Color.FromArgb(colorArgb);
            return System.Windows.Media.Color.FromArgb(col.A, col.R, col.G, col.B);
        }

        private async Task<CalendarService> GetApiService(string timelineId)
        {
            var credentials = await this.GetCredentialsAsync(timelineId, CancellationToken.None);

            var calendarService = new CalendarService(new Google.Apis.Services.BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = Strings.Get(27025),
                BaseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_URL")
            });
            return calendarService;
        }

        private GoogleCalendarListItem CreateGoogleCalendarListItem(Google.Apis.Calendar.v3.Data.CalendarListEntry item)
        {
            // Each entry starts unchecked. Its background color goes through ColorHelper to an
            // ARGB int and then through GetColor into a brush.
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = item.Summary,
                Id = item.Id,
                Description = item.Description,
                BackgroundColor = new System.Windows.Media.SolidColorBrush(this.GetColor(ColorHelper.ToArgb(item.BackgroundColor)))
            };
        }
    }
}
