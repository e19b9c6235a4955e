using System.Runtime.CompilerServices;
using CalendarServer;
using Microsoft.AspNetCore.Builder;

namespace Tests;

/// <summary>Runs the calendar server stand-in on free ports of 127.0.0.1 with the tests' data file, and points the plug-ins at it.</summary>
public sealed class CalendarServerFixture : IAsyncLifetime
{
    public const string AccessToken = "sample-access-token";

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
}

[CollectionDefinition(Name)]
public class CalendarServerCollection : ICollectionFixture<CalendarServerFixture>
{
    public const string Name = "calendar server";
}
