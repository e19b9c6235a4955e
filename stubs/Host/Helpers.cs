// Stand-in for the client program's helpers, logging, translations and services that the plug-ins call.
using System.Runtime.InteropServices;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte r, byte g, byte b) => (r << 16) | (g << 8) | b;

        /// <summary>"#rrggbb" or "#aarrggbb" as an ARGB value (opaque when no alpha is given).</summary>
        public static int ToArgb(this string color)
        {
            var hex = color.TrimStart('#');
            var value = Convert.ToUInt32(hex, 16);
            return unchecked((int)(hex.Length <= 6 ? 0xFF000000 | value : value));
        }

        public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class IOHelper
    {
        /// <summary>Runs the action, again after a short wait while it fails on a file in use, at most three times in all.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o");
    }

    public class Range<T>
    {
        public Range(T start, T end)
        {
            Start = start;
            End = end;
        }

        public T Start { get; }
        public T End { get; }
    }

    /// <summary>The client program's hidden string table: this stand-in holds none of its text and gives a neutral placeholder.</summary>
    public static class Strings
    {
        public static string Get(int id) => "string-" + id;
    }
}

namespace Finkit.ManicTime.Common
{
    /// <summary>The client program's hidden constant table: this stand-in holds none of its values and gives a neutral placeholder.</summary>
    public static class ConstantTables
    {
        public static int GetInt(int id) => 0;
    }

    public static class DateTimeHelper
    {
        /// <summary>A clock time as it was read, without the kind or offset it was given.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime dateTime) => DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class RandomColorGenerator
    {
        /// <summary>A random color that is always the same for the same text.</summary>
        public static int GetRandomColor(string seed)
        {
            var random = new Random(seed.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return ColorHelper.RgbValuesToColor((byte)random.Next(64, 224), (byte)random.Next(64, 224), (byte)random.Next(64, 224));
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the log to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("error: " + exception);

        public static void WriteInfo(string format, object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string details) => string.IsNullOrEmpty(details) ? displayName : details;

        public static string GetPluginTooltipDescription(this string displayName, string details) =>
            string.IsNullOrEmpty(details) || details == displayName ? displayName : displayName + Environment.NewLine + details;
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>There is no COM here: fails as Windows does when no such application runs.</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running instance of '{progId}'.", unchecked((int)0x800401E3));
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>A client program service that the calendar loaders are handed; the plug-ins call none of its members.</summary>
    public interface IPE
    {
    }
}

namespace Finkit.ManicTime.Client
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public static class HostServices
    {
        /// <summary>Adds the services that the client program gives every plug-in.</summary>
        public static IServiceCollection AddHostServices(this IServiceCollection services, GlobalAppSettings appSettings)
        {
            var registry = new PluginRegistry();
            return services
                .AddSingleton(appSettings)
                .AddSingleton(registry)
                .AddSingleton<ITimelineTypeRegistry>(registry)
                .AddSingleton<ISourceTypeRegistry>(registry)
                .AddSingleton<ITimelineFactory>(registry)
                .AddSingleton<ITimelineEntityFactory, TimelineEntityFactory>()
                .AddSingleton<ITranslator>(Translation.Current)
                .AddSingleton<TimelinesMessageClient>()
                .AddSingleton<IPE, Services>();
        }

        private class Services : IPE
        {
        }
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>Gives every text by its key: this stand-in has no translations and returns the key.</summary>
    public class Translation : ITranslator
    {
        public static Translation Current { get; } = new();

        public string this[string key] => GetTranslation(key);

        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines in the client program's store; this stand-in has none and gives the timeline back with a new timestamp, as saved.</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}
