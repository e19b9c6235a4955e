// Stand-in for the client program's timelines: timeline types, source types and the registries that keep them.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Extensions;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDefaultDisplayName;

        public TimelineType(PluginSpec spec, string typeName, Func<string> getDefaultDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public PluginSpec Spec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => _getDefaultDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName(this);
            set => _displayName = value;
        }

        /// <summary>The entities saved on this timeline, by their guid.</summary>
        internal ConcurrentDictionary<Guid, TimelineEntity> SavedEntities { get; } = new();

        public T GetPropertyValueOrDefault<T>(string key)
        {
            return Properties.TryGetValue(key, out var value) ? value.ConvertTo<T>() : default;
        }
    }

    public interface ITimelineFactory
    {
        /// <summary>Makes a timeline through the factory registered for the source type; a name without a publisher finds the registered one of that name.</summary>
        Timeline Create(string sourceTypeName, string sourceAddress);
    }

    public interface ITimelineTypeRegistry
    {
        IReadOnlyCollection<TimelineType> TimelineTypes { get; }

        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string sourceTypeName, Func<Timeline> createTimeline);

        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity);

        Func<Activity> GetTimelineEntityFactory(string timelineTypeName);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public class SourceType
    {
        private readonly Func<string> _getDisplayName;

        public SourceType(string name, Func<string> getDisplayName, int priority = 0)
        {
            Name = name;
            _getDisplayName = getDisplayName;
            Priority = priority;
        }

        public string Name { get; }
        public int Priority { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public string GetDisplayName() => _getDisplayName();

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        IReadOnlyCollection<SourceType> SourceTypes { get; }

        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);

        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);

        IDayViewLoader GetDayViewLoader(string sourceTypeName);

        IActivityFetcher GetActivityFetcher(string sourceTypeName);

        Func<WizardModel<TimelineEditorWizardState>> GetAddTimelineViewModelFactory(string sourceTypeName);
    }

    /// <summary>Keeps what the plug-ins register, by their "publisher/name" keys.</summary>
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory
    {
        private readonly ConcurrentDictionary<string, TimelineType> _timelineTypes = new();
        private readonly ConcurrentDictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly ConcurrentDictionary<string, Func<Activity>> _entityFactories = new();
        private readonly ConcurrentDictionary<string, SourceType> _sourceTypes = new();
        private readonly ConcurrentDictionary<string, IDayViewLoader> _dayViewLoaders = new();
        private readonly ConcurrentDictionary<string, IActivityFetcher> _activityFetchers = new();
        private readonly ConcurrentDictionary<string, Func<WizardModel<TimelineEditorWizardState>>> _viewModelFactories = new();

        public IReadOnlyCollection<TimelineType> TimelineTypes => _timelineTypes.Values.ToArray();
        public IReadOnlyCollection<SourceType> SourceTypes => _sourceTypes.Values.OrderBy(s => s.Priority).ToArray();

        public void RegisterTimeline(TimelineType timelineType) => _timelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory(string sourceTypeName, Func<Timeline> createTimeline) => _timelineFactories[sourceTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity) => _entityFactories[timelineTypeName] = createActivity;
        public void RegisterSourceType(SourceType sourceType) => _sourceTypes[sourceType.Name] = sourceType;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => _dayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => _activityFetchers[sourceTypeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) => _viewModelFactories[sourceTypeName] = createViewModel;

        public Func<Activity> GetTimelineEntityFactory(string timelineTypeName) => Find(_entityFactories, timelineTypeName);
        public IDayViewLoader GetDayViewLoader(string sourceTypeName) => Find(_dayViewLoaders, sourceTypeName);
        public IActivityFetcher GetActivityFetcher(string sourceTypeName) => Find(_activityFetchers, sourceTypeName);
        public Func<WizardModel<TimelineEditorWizardState>> GetAddTimelineViewModelFactory(string sourceTypeName) => Find(_viewModelFactories, sourceTypeName);

        public Timeline Create(string sourceTypeName, string sourceAddress)
        {
            var createTimeline = Find(_timelineFactories, sourceTypeName)
                ?? throw new ArgumentException($"No timeline factory is registered for source type '{sourceTypeName}'.");
            var timeline = createTimeline();
            timeline.SourceTypeName = sourceTypeName;
            timeline.SourceAddress = sourceAddress;
            return timeline;
        }

        private static T Find<T>(ConcurrentDictionary<string, T> registered, string name)
        {
            if (name == null)
                return default;
            if (registered.TryGetValue(name, out var value))
                return value;
            var key = registered.Keys.FirstOrDefault(k => k.EndsWith("/" + name, StringComparison.Ordinal));
            return key == null ? default : registered[key];
        }
    }
}
