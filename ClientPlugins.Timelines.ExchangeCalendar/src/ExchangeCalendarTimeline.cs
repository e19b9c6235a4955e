/*
 * A timeline type that keeps its calendar settings and sign-in state as named entries in the base
 * Properties dictionary. Each getter reads its key through GetPropertyValueOrDefault, and each
 * setter overwrites that key's entry.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get => GetPropertyValueOrDefault<int>("color");
            set => Properties["color"] = value;
        }

        public string AccessToken 
        {
            get => GetPropertyValueOrDefault<string>("access_token");
            set => Properties["access_token"] = value;
        }

        /// <summary>
        /// The token cache is held as an int array, and its format name is stored separately under
        /// token_cache_format.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>("token_cache");
            set => Properties["token_cache"] = value;
        }

        /// <summary>
        /// The expiry is stored as a string, not a date, so callers must format and parse it
        /// themselves.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>("valid_until");
            set => Properties["valid_until"] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>("token_cache_format");
            set => Properties["token_cache_format"] = value;
        }

        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>("exchange_calendar_id");
            set => Properties["exchange_calendar_id"] = value;
        }

        public string[] SelectedCalendars
        {
            get => GetPropertyValueOrDefault<string[]>("exchange_selected_calendars");
            set => Properties["exchange_selected_calendars"] = value;
        }

        /// <summary>
        /// Passes every argument straight to the base Timeline and adds no setup of its own.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
            
        }
    }
}
