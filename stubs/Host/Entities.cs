// Stand-in for the client program's timeline entities (groups, activities, folders) and the loaders that plug-ins give it.
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins
{
    public abstract class TimelineEntity
    {
        public Timeline Timeline { get; internal set; }
        public Guid Guid { get; protected set; }
        public string SourceId { get; set; }

        /// <summary>Saves the entity on its timeline, so that others can refer to it by its guid.</summary>
        public void Save()
        {
            if (Guid == Guid.Empty)
                Guid = Guid.NewGuid();
            Timeline?.SavedEntities[Guid] = this;
        }
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : TimelineEntity, new();
    }

    /// <summary>Creates entities bound to a timeline; activities come from the entity factory registered for the timeline's type, if any.</summary>
    public class TimelineEntityFactory : ITimelineEntityFactory
    {
        private readonly ITimelineTypeRegistry _timelineTypeRegistry;
        private int _lastGroupId;

        public TimelineEntityFactory(ITimelineTypeRegistry timelineTypeRegistry)
        {
            _timelineTypeRegistry = timelineTypeRegistry;
        }

        public T Create<T>(Timeline timeline) where T : TimelineEntity, new()
        {
            var createActivity = typeof(T) == typeof(Activity) ? _timelineTypeRegistry.GetTimelineEntityFactory(timeline.TimelineType.TypeName) : null;
            var entity = createActivity != null ? (T)(TimelineEntity)createActivity() : new T();
            entity.Timeline = timeline;
            if (entity is Group group)
                group.GroupId = Interlocked.Increment(ref _lastGroupId);
            return entity;
        }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : TimelineEntity
    {
        public int GroupId { get; internal set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string JsonValue { get; private set; }

        public string Caption
        {
            get => DisplayName;
            set => DisplayName = value;
        }

        public void SetJsonValue(string json) => JsonValue = json;
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : TimelineEntity
    {
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }

        public void SetGuid() => Guid = Guid.NewGuid();

        public void SetTimeRange(DateTimeOffset? startTime, DateTimeOffset? endTime)
        {
            StartTime = startTime ?? StartTime;
            EndTime = endTime ?? EndTime;
        }

        /// <summary>Puts the activity in the first of the given groups that is saved on its timeline.</summary>
        public virtual void CascadeDefaultGroups(Guid[] groupGuids)
        {
            Group = groupGuids.Select(g => Timeline.SavedEntities.GetValueOrDefault(g)).OfType<Group>().FirstOrDefault() ?? Group;
        }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    /// <summary>An activity that belongs to one group only.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Collapsed,
        Expanded
    }
}
