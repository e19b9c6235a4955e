/*
 * Declares a timeline type that keeps two settings, a group color and the calendar ids to show, in
 * the inherited Properties store under fixed string keys, and reads them back through
 * GetPropertyValueOrDefault.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Extensions;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return this.GetPropertyValueOrDefault<int>("GroupColor"); }
            // The getter and setter must use the same key string, or a value written here can no
            // longer be read back by the getter.
            set { Properties["GroupColor"] = value; }
        }

        /// <summary>
        /// Array of Calendar Ids to show in timeline
        /// </summary>
        public string[] CalendarsToShow
        {
            get { return this.GetPropertyValueOrDefault<string[]>("CalendarsToShow"); }
            set { Properties["CalendarsToShow"] = value; }
        }

        /// <summary>
        /// The constructor passes every argument to the base class unchanged and adds no state of
        /// its own.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
