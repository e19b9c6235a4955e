using System.Runtime.CompilerServices;
using CalendarServer;
using Finkit.ManicTime.Plugins.Activities;
using Microsoft.AspNetCore.Builder;

namespace Tests;

/// <summary>Runs the calendar server stand-in on free ports of 127.0.0.1 with the tests' data file, and points the plug-ins at it.</summary>
public sealed class CalendarServerFixture : IAsyncLifetime
{
    public const string AccessToken = "sample-access-token";
    public static readonly DateTime December1 = new(2026, 12, 1);
    public static readonly DateTime December2 = new(2026, 12, 2);

    private WebApplication server;

    /// <summary>Day boundaries in the tests are those of UTC, whatever the machine's time zone.</summary>
    [ModuleInitializer]
    internal static void UseUtc()
    {
        Environment.SetEnvironmentVariable("TZ", "UTC");
        TimeZoneInfo.ClearCachedData();
    }

    public async Task InitializeAsync()
    {
        server = await CalendarServerApp.StartAsync(Path.Combine(AppContext.BaseDirectory, "calendar-data.json"), 0, 0, CalendarServerApp.DefaultCertDir);
        var addresses = CalendarServerApp.Addresses(server);
        var http = addresses.First(a => a.StartsWith("http:"));
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", http + "/v1.0");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_URL", http + "/calendar/v3/");
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", addresses.FirstOrDefault(a => a.StartsWith("https:")) + "/EWS/Exchange.asmx");
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    /// <summary>Each activity as "day hh:mm-day hh:mm name [group]", in UTC.</summary>
    public static string[] Describe(IEnumerable<Activity> activities) =>
        activities.Select(a => $"{a.StartTime.UtcDateTime:dd HH:mm}-{a.EndTime.UtcDateTime:dd HH:mm} {a.DisplayName} [{a.Group?.DisplayName}]").ToArray();
}

[CollectionDefinition(Name)]
public class CalendarServerCollection : ICollectionFixture<CalendarServerFixture>
{
    public const string Name = "calendar server";
}
