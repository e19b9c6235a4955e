using System.Reflection;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.PlatformCommon;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

/// <summary>The host's folders and settings file.</summary>
public record HostOptions(string SettingsFile, string DataDir, string ContentDir, string AssembliesDir)
{
    public static HostOptions InDirectory(string dir) =>
        new(Path.Combine(dir, "settings.json"), Path.Combine(dir, "data"), Path.Combine(dir, "content"), Path.Combine(dir, "plugins"));
}

/// <summary>
/// Does the client program's part: loads the plug-ins into one container, as the client does,
/// and drives what the client drives (day view, report, Exchange calendar import, window titles).
/// </summary>
public sealed class PluginHost : IDisposable
{
    private static readonly Assembly[] PluginAssemblies =
    {
        typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin).Assembly,
        typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
    };

    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(60);

    private readonly ServiceProvider services;
    private readonly object[] plugins;

    private PluginHost(ServiceProvider services, object[] plugins)
    {
        this.services = services;
        this.plugins = plugins;
    }

    public IServiceProvider Services => services;
    public GlobalAppSettings AppSettings => services.GetRequiredService<GlobalAppSettings>();
    public PluginRegistry Registry => services.GetRequiredService<PluginRegistry>();
    public IDocumentRetreiver[] DocumentRetrievers => services.GetServices<IDocumentRetreiver>()
        .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
        .ToArray();

    public static PluginHost Load(HostOptions options)
    {
        Directory.CreateDirectory(options.DataDir);
        var collection = new ServiceCollection().AddHostServices(new GlobalAppSettings(options.SettingsFile, options.DataDir));
        var hostServiceCount = collection.Count;
        var pluginTypes = new List<(Type Type, PluginContext Context)>();

        using (var noServices = new ServiceCollection().BuildServiceProvider())
        {
            foreach (var assembly in PluginAssemblies)
            {
                var name = assembly.GetName().Name;
                var context = new PluginContext(new PluginSpec(name), Path.Combine(options.AssembliesDir, name), Path.Combine(options.ContentDir, name));
                foreach (var type in LoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract))
                {
                    if (typeof(IServiceConfigurator).IsAssignableFrom(type))
                        ((IServiceConfigurator)Create(noServices, type, context)).ConfigureServices(collection);
                    if (type.GetCustomAttribute<PluginAttribute>() != null)
                        pluginTypes.Add((type, context));
                }
            }
        }

        // The host hands every plug-in service out through a factory too (Func<T>), for what a plug-in creates more than once.
        foreach (var serviceType in collection.Skip(hostServiceCount).Select(d => d.ServiceType).Distinct().ToArray())
            AddFactoryMethod.MakeGenericMethod(serviceType).Invoke(null, new object[] { collection });

        var provider = collection.BuildServiceProvider();
        var plugins = pluginTypes.Select(p => Create(provider, p.Type, p.Context)).ToArray();
        return new PluginHost(provider, plugins);
    }

    /// <summary>Makes the timeline that the file describes (its source type name and properties, as JSON) through the registered timeline factory.</summary>
    public Timeline CreateTimeline(string timelineFile)
    {
        var description = JsonSerializer.Deserialize<TimelineFile>(File.ReadAllText(timelineFile));
        var timeline = services.GetRequiredService<ITimelineFactory>().Create(description.SourceTypeName, description.SourceAddress ?? "");
        timeline.TimelineKey = description.TimelineKey ?? timeline.TimelineKey;
        foreach (var property in description.Properties ?? new Dictionary<string, JsonElement>())
            timeline.Properties[property.Key] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value;
        return timeline;
    }

    /// <summary>Loads the timeline's day view for the range through its registered loader; the loader's error is thrown.</summary>
    public Activity[] LoadDayView(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime)
    {
        var loader = Registry.GetDayViewLoader(timeline.SourceTypeName)
            ?? throw new InvalidOperationException($"No day view loader is registered for '{timeline.SourceTypeName}'.");
        var loaded = new TaskCompletionSource<Activity[]>();
        loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, fromLocalTime, toLocalTime, (results, error) =>
        {
            if (error != null)
                loaded.TrySetException(error);
            else
                loaded.TrySetResult(results.GetValueOrDefault(timeline)?.Activities ?? Array.Empty<Activity>());
        });
        return loaded.Task.WaitAsync(LoadTimeout).GetAwaiter().GetResult();
    }

    /// <summary>The timeline's activities of the days from <paramref name="firstDay"/> to <paramref name="lastDay"/>, through its registered activity fetcher.</summary>
    public IEnumerable<Activity> Report(Timeline timeline, DateOnly firstDay, DateOnly lastDay)
    {
        var fetcher = Registry.GetActivityFetcher(timeline.SourceTypeName)
            ?? throw new InvalidOperationException($"No activity fetcher is registered for '{timeline.SourceTypeName}'.");
        return fetcher.Enumerate(timeline, firstDay.DayNumber, lastDay.DayNumber, null, DefaultNodeBehavior.Expanded);
    }

    /// <summary>Imports the Exchange calendar timeline's events of the range through the plug-in's importer, signed in with the timeline's Office 365 credentials where it has an access token.</summary>
    public Activity[] ImportExchangeCalendar(Timeline timeline, DateTime from, DateTime to)
    {
        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
        if (exchangeTimeline.AccessToken != null)
            services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
        var entities = services.GetRequiredService<ITimelineEntityFactory>();
        return ExchangeCalendarImporter.GetEvents(exchangeTimeline, () => entities.Create<Group>(timeline), () => entities.Create<Activity>(timeline), from, to,
            services.GetRequiredService<Office365CalendarService>(),
            password => password, // the client's password protection is not here: the host stand-in keeps timeline passwords as they are given
            AppSettings.GetSnapshot().GetDayStartShift());
    }

    /// <summary>The document that the first document retriever to name one gives for the application's window.</summary>
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        return DocumentRetrievers.Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);
    }

    public void Dispose()
    {
        foreach (var plugin in plugins.OfType<IDisposable>())
            plugin.Dispose();
        services.Dispose();
    }

    private static readonly MethodInfo AddFactoryMethod = typeof(PluginHost).GetMethod(nameof(AddFactory), BindingFlags.NonPublic | BindingFlags.Static);

    private static void AddFactory<T>(IServiceCollection collection) where T : class =>
        collection.AddTransient<Func<T>>(provider => () => provider.GetRequiredService<T>());

    /// <summary>Creates a plug-in's class from the container, handing it the plug-in's context where its constructor takes one.</summary>
    private static object Create(IServiceProvider provider, Type type, PluginContext context)
    {
        var takesContext = type.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(PluginContext)));
        return takesContext ? ActivatorUtilities.CreateInstance(provider, type, context) : ActivatorUtilities.CreateInstance(provider, type);
    }

    /// <summary>The plug-in's types that load here: views, whose WPF base types are missing on this machine, are left out.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t != null);
        }
    }

    private record TimelineFile(string SourceTypeName, string SourceAddress, string TimelineKey, Dictionary<string, JsonElement> Properties);
}
