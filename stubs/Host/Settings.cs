// Stand-in for the client program's settings and its day start shift: the settings live in one small JSON file.
using System.Text.Json;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Extensions;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();
    }

    public class GlobalAppSettings
    {
        private readonly string _settingsFile;
        private readonly string _dataDir;
        private readonly object _syncRoot = new();
        private Dictionary<string, JsonElement> _values;
        private event Action<IGlobalAppSettingsSnapshot> _changed;

        public GlobalAppSettings(string settingsFile, string dataDir)
        {
            _settingsFile = settingsFile;
            _dataDir = dataDir;
            _values = File.Exists(settingsFile)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(settingsFile)) ?? new()
                : new();
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(string profile = null, bool refresh = false)
        {
            lock (_syncRoot)
                return new Snapshot(new Dictionary<string, JsonElement>(_values), _dataDir);
        }

        /// <summary>Changes one setting, writes the settings file and tells the subscribers.</summary>
        public void Set(string key, object value)
        {
            lock (_syncRoot)
            {
                _values = new Dictionary<string, JsonElement>(_values) { [key] = JsonSerializer.SerializeToElement(value) };
                File.WriteAllText(_settingsFile, JsonSerializer.Serialize(_values));
            }
            _changed?.Invoke(GetSnapshot());
        }

        /// <summary>Calls <paramref name="onChanged"/> with a new snapshot whenever the settings change; what it throws is logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> safe = snapshot =>
            {
                try
                {
                    onChanged(snapshot);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            };
            _changed += safe;
            return new Subscription(() => _changed -= safe);
        }

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly Dictionary<string, JsonElement> _values;
            private readonly string _dataDir;

            public Snapshot(Dictionary<string, JsonElement> values, string dataDir)
            {
                _values = values;
                _dataDir = dataDir;
            }

            public T Get<T>(string key) => _values.TryGetValue(key, out var value) ? value.ConvertTo<T>() : default;

            public string DataDir() => _dataDir;
        }

        private class Subscription : IDisposable
        {
            private Action _dispose;

            public Subscription(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}

namespace Finkit.ManicTime.Shared.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>The value as <typeparamref name="T"/>; a value of another shape, such as JSON read from a file, is converted.</summary>
        public static T ConvertTo<T>(this object value)
        {
            return value switch
            {
                null => default,
                T typed => typed,
                JsonElement json => json.Deserialize<T>(JsonSerializerOptions.Web),
                _ => JsonSerializer.SerializeToElement(value).Deserialize<T>(JsonSerializerOptions.Web)
            };
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>Days are counted by their day number (<see cref="DateOnly.DayNumber"/>); a day starts at midnight plus the day start shift.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int day, TimeSpan dayStartShift) => DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift);
    }

    public static class DayStartShiftAppSettingsExtensions
    {
        public const string DayStartShiftKey = "DayStartShift";

        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero;

        /// <summary>The date of the (shifted) day that the time falls in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }
}

namespace Finkit.ManicTime.Plugins.ActivityFetchers
{
    public static class ShiftedTimeExtensions
    {
        /// <summary>The time moved back by the day start shift, so that a shifted day start falls on midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>A day start shift: the start and end of the days counted by their day number.</summary>
    public class DayStartShift
    {
        public DayStartShift(TimeSpan shift)
        {
            Shift = shift;
        }

        public TimeSpan Shift { get; }

        public DateTimeOffset NextStart(int day) => WindowsDayStartShiftHelper.AsStartDateTime(day, Shift);

        public DateTimeOffset NextEnd(int day) => WindowsDayStartShiftHelper.AsEndDateTime(day, Shift);
    }
}
