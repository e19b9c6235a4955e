using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>Reads a source timeline's own settings from its properties; unset, they are off (no day start shift, false).</summary>
    public class SourceTimelineProps
    {
        public const string DayStartShiftKey = "DayStartShift";

        private readonly Timeline timeline;

        public SourceTimelineProps(Timeline timeline)
        {
            this.timeline = timeline;
        }

        public DayStartShift DayStartShiftProp()
        {
            return new DayStartShift(timeline.GetPropertyValueOrDefault<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero);
        }

        public bool? BooleanProp(string key)
        {
            return timeline.GetPropertyValueOrDefault<bool?>(key) ?? false;
        }
    }

    public static class ExchangeCalendarHelper
    {
        /// <summary>From the start of the first day to the end of the last.</summary>
        public static Range<DateTimeOffset> GetFullTimecellRange(DayStartShift dayStart, int startDate, int endDate)
        {
            return new Range<DateTimeOffset>(dayStart.NextStart(startDate), dayStart.NextEnd(endDate));
        }
    }
}
